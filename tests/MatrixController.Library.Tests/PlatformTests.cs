using System.Linq;
using System.Security.Cryptography;
using MatrixController.Library;
using Xunit;

namespace MatrixController.Library.Tests
{
    public class PlatformTests
    {
        const string Template = "<configuration><appSettings>" +
            "<add key=\"VBMaster\" value=\"x\" IsViewable=\"false\" IsEditable=\"true\" />" +
            "<add key=\"NumberOfChannelsToProcess\" value=\"4\" />" +
            "<!--<add key=\"Old\" value=\"1\" />-->" +
            "</appSettings></configuration>";

        [Fact]
        public void J43_TemplateKeys()
        {
            Assert.Equal(new[] { "NumberOfChannelsToProcess" }, Global.GetViewableKeys(Template));
            Assert.Equal(new[] { "VBMaster" }, Global.GetEditableKeys(Template));
            var defaults = Global.ConfigDefaultValue(Template);
            Assert.Contains("{0}", defaults["VBMaster"].Value);
            Assert.False(defaults["VBMaster"].IsViewable);
            Assert.Equal("4", App_Util.getConfigValue(Template, "NumberOfChannelsToProcess"));
            Assert.Equal(string.Empty, App_Util.getConfigValue(Template, "Old"));
        }

        [Fact]
        public void J44_EncryptDecrypt()
        {
            var secret = App_Util.CypherUtility.Encrypt<TripleDESCryptoServiceProvider>("p@ss", Global.SALT, Global.SALT);
            Assert.NotEqual("p@ss", secret);
            Assert.Equal("p@ss", App_Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(secret, Global.SALT, Global.SALT));
            Assert.ThrowsAny<System.Exception>(() => App_Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(secret, "other", Global.SALT));
        }
    }
}
