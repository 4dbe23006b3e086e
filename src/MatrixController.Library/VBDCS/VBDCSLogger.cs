/*
 * Static wrappers that pass trace and error messages unchanged to TextLogger's Trace and Error
 * methods.
 */
namespace MatrixController.Library.VBDCS
{
    using MatrixController.Library.CommonLibrary;

    public class VBDCSLogger
    {
        public static void TRACE(string msg)
        {
            TextLogger.Trace(msg);
        }

        public static void ERROR(string msg)
        {
            TextLogger.Error(msg);
        }
    }
}
