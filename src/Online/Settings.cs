/*
 * Persists the device ID between runs as an indented XML file at SAVE_FILE and reads it back. Both
 * methods swallow every exception, so a missing, unreadable or malformed file makes ReadXml return
 * null, and a failed write goes unreported.
 */
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Security;
using System.Security.Cryptography;

using Online;

namespace Online
{
    public static class Settings
    {
        #region members

        internal static readonly string SAVE_FILE = "/Documents/online.xml";

        #endregion // members

        #region embedded classes

        public class SaveData // must be public for xml serializer
        {
            public string deviceID;
            // any other serialized data should go in here
        }

        #endregion // embedded classes

        #region internal API

        /// <summary>
        /// Callers must check for null, which is returned when the file is absent or cannot be
        /// deserialized.
        /// </summary>
        internal static SaveData ReadXml()
        {
            SaveData saveData = null;
            try
            {
                var serializer = new XmlSerializer(typeof(SaveData));
                var settings = new XmlReaderSettings();
                using(var reader = XmlReader.Create(SAVE_FILE,settings))
                {
                    saveData = (SaveData)serializer.Deserialize(reader);
                }
            }
            catch {}
            return saveData;
        }

        internal static void WriteXml(string deviceID)
        {
            // A fresh SaveData replaces the whole file, so any field added to SaveData is written
            // with its default value unless it is also set here.
            var saveData = new SaveData();
            saveData.deviceID = deviceID;

            try
            {
                var serializer = new XmlSerializer(typeof(SaveData));
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "  ";
                settings.NewLineOnAttributes = true;
                using (var writer = XmlWriter.Create(SAVE_FILE,settings))
                {
                    serializer.Serialize(writer,saveData);
                }
            }
            catch {}
        }

        #endregion // internal API
    }
}
