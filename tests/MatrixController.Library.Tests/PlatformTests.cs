/*
 * Checks Global's and App_Util's readers of a config template against a small appSettings
 * document, and a TripleDES round trip through CypherUtility.
 */
using System.Linq;
using System.Security.Cryptography;
using MatrixController.Library;
using Xunit;

namespace MatrixController.Library.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// VBMaster is marked not viewable but editable, NumberOfChannelsToProcess carries no
        /// flags, and Old sits inside an XML comment.
        /// </summary>
        const string Template = "<configuration><appSettings>" +
            "<add key=\"VBMaster\" value=\"x\" IsViewable=\"false\" IsEditable=\"true\" />" +
            "<add key=\"NumberOfChannelsToProcess\" value=\"4\" />" +
            "<!--<add key=\"Old\" value=\"1\" />-->" +
            "</appSettings></configuration>";

        [Fact]
        public void J43_TemplateKeys()
        {
            // A key without IsViewable counts as viewable, while VBMaster's false excludes it;
            // only VBMaster is listed as editable.
            Assert.Equal(new[] { "NumberOfChannelsToProcess" }, Global.GetViewableKeys(Template));
            Assert.Equal(new[] { "VBMaster" }, Global.GetEditableKeys(Template));
            var defaults = Global.ConfigDefaultValue(Template);
            Assert.Contains("{0}", defaults["VBMaster"].Value);
            Assert.False(defaults["VBMaster"].IsViewable);
            Assert.Equal("4", App_Util.getConfigValue(Template, "NumberOfChannelsToProcess"));
            // A key that appears only inside a comment gives an empty string.
            Assert.Equal(string.Empty, App_Util.getConfigValue(Template, "Old"));
            // a value keeps its case and its '=' and ends at its closing quote
            Assert.Equal(@"D:\Logs", App_Util.getConfigValue("<appSettings><add key=\"LogPath\" value=\"D:\\Logs\" /></appSettings>", "LogPath"));
            Assert.Equal("server=db1;database=vb", App_Util.getConfigValue(Template.Replace("\"x\"", "\"server=db1;database=vb\""), "VBMaster"));
        }

        [Fact]
        public void J44_EncryptDecrypt()
        {
            // The salt serves as both password and salt here.
            var secret = App_Util.CypherUtility.Encrypt<TripleDESCryptoServiceProvider>("p@ss", Global.SALT, Global.SALT);
            Assert.NotEqual("p@ss", secret);
            Assert.Equal("p@ss", App_Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(secret, Global.SALT, Global.SALT));
            // Decrypting with another password throws rather than returning wrong text.
            Assert.ThrowsAny<System.Exception>(() => App_Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(secret, "other", Global.SALT));
        }
    }
}
