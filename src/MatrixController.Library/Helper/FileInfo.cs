/*
 * Classifies file extensions as document, image, media or ZIP by an upper-cased lookup in fixed
 * upper-case lists. It also returns the image, document or media list by category name.
 */
using System;
using System.Linq;

namespace MatrixController.Library.Helper
{
    public class FileInfo
    {
        static string[] documentType = { "DOC", "DOCX", "XLS", "XLSX", "PPT", "PPTX", "PUB", "TXT", "PDF", "VSD" };
        static string[] imageType = { "BMP", "JPG", "JPEG", "GIF", "PNG", "TIF", "DNG", "NEF", "PSD", "CR2", "XMP" };
        static string[] mediaExtensions = { "WAV", "MID", "MIDI", "WMA", "MP3", "OGG", "RMA", "AVI", "MP4", "DIVX", "WMV", "TS", "4:2:0", "MOV", "MXF", "M4V" };
        static string[] zipType = { "ZIP" };


        public static bool IsDocument(string ext) {
            try {
                // The extension must come without a dot: "pdf" becomes "PDF" and matches, while
                // ".pdf" does not. A null ext makes ToUpper throw, which is caught and gives
                // false.
                return documentType.Contains(ext.ToUpper());
            } catch (Exception) {
                return false;
            }
        }

        public static bool IsImage(string ext) {
            try {
                return imageType.Contains(ext.ToUpper());
            } catch (Exception) {
                return false;
            }
        }

        public static bool IsVideo(string ext) {
            try {
                return mediaExtensions.Contains(ext.ToUpper());
            } catch (Exception) {
                return false;
            }
        }

        public static bool IsZIP(string ext) {
            try {
                return zipType.Contains(ext.ToUpper());
            } catch (Exception) {
                return false;
            }
        }

        public static string[] GetFileExtensions(string FileType) {
            // The category match is exact and case-sensitive, so "image" falls through to an empty
            // array, and ZIP has no category. The array returned is the shared static field, so
            // changing its elements changes what IsImage, IsDocument and IsVideo accept. A null
            // FileType throws here.
            if (FileType.Equals("IMAGE")) return imageType;
            else if (FileType.Equals("DOCUMENT")) return documentType;
            else if (FileType.Equals("VIDEO")) return mediaExtensions;
            else return new string[] { };
        }

    } 
}
