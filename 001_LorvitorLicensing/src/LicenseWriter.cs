using System.IO;
using System.Text;
using System.Xml;

namespace Lorvitor.Licensing
{
    /// <summary>
    ///     Licensing writer in writes a license to the specified formatted writer
    /// </summary>
    public class LicenseWriter
    {
        /// <summary>
        ///     Writes the license to the specified file. If fileName is empty, the writable license file of
        ///     <see cref="LicenseReader" /> is used.
        /// </summary>
        /// <param name="document">The document to write as licensing file</param>
        /// <param name="fileName">
        ///     If not specified the file will be tried to be saved at the plugin licensed or where Lorvitor.Licensing (<see
        ///     cref="LicenseReader" />) module is located
        /// </param>
        public static void CreateLicense(XmlDocument document, string fileName)
        {
            // A null or empty name falls back to the reader's writable file.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = LicenseReader.WritableLicenseFile;
            }

            using (var writer = new XmlTextWriter(fileName, Encoding.UTF8))
            {
                // Indented output adds whitespace; signatures depend on the exact bytes, so
                // rewriting a signed document may change them.
                writer.Formatting = Formatting.Indented;
                document.WriteTo(writer);
                writer.Close();
            }
        }

        /// <summary>
        ///     Exports current <see cref="LicenseData" /> to an XML document
        /// </summary>
        /// <param name="data">The <see cref="LicenseData" /> object to export</param>
        public static void CreateLicense(LicenseData data)
        {
            CreateLicense(data, null, false);
        }

        /// <summary>
        ///     Exports a <see cref="LicenseData" instant to an <see cref="XmlDocument" instance .See documentation to
        ///     know to what file/>
        /// </summary>
        /// <param name="data">The license data object to be exported to xml document instance</param>
        /// <param name="fileName">The file name to which document will be created</param>
        /// <param name="useOldStyleSignature">
        ///     The flag to tell that whether the old style strings should be used in exporting
        ///     signature or not
        /// </param>
        public static void CreateLicense(LicenseData data, string fileName, bool useOldStyleSignature)
        {
            CreateLicense(data.ToXmlDocument(useOldStyleSignature), fileName);
        }

        /// <summary>
        ///  Converts the specified document into readable string
        /// </summary>
        /// <param name="document">The <see cref="XmlDocument" /> made using <see cref="LicenseData" /></param>
        /// <returns>Returns a string representation of the document</returns>
        internal static string ToString(XmlDocument document)
        {
            // Unlike CreateLicense, no indentation is applied, and a StringWriter reports UTF-16
            // in the declaration.
            var writer = new StringWriter();
            var text = new XmlTextWriter(writer);
            document.WriteTo(text);
            return writer.ToString();
        }
    }
}
