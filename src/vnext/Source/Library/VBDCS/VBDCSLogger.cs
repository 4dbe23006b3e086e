namespace MatrixController.Library.VBDCS
{
    public class VBDCSLogger
    {
        public static void TRACE(string msg)
        {
        }

        public static void ERROR(string msg)
        {
        }
    }
}
