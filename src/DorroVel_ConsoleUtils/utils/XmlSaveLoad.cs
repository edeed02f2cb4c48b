/*
 * Saves an object to an XML file and reads it back with XmlSerializer for type T; both report
 * failure by printing the exception message instead of throwing, returning false or default(T).
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace DorroVel.utils
{
    public static class XmlSaveLoad
    {
        public static bool SaveXml<T>(this T obj, string path)
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(T));
                // FileMode.Create overwrites an existing file; the directory must already exist,
                // or the open fails and false is returned.
                Stream ts = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                xs.Serialize(ts, obj);
                ts.Close();
                ts = null;

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("XmlSaveLoad.SaveXml() Error!\r\n" + e.Message);
                return false;
            }
        }

        public static T LoadXml<T>(string path)
        {
            // A missing file gives default(T), the same result as a failed load, so callers cannot
            // tell the two apart.
            if (!File.Exists(path))
                return default(T);

            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(T));
                Stream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                T item = (T)(xs.Deserialize(fs));
                fs.Close();
                fs = null;
                return item;
            }
            catch (Exception e)
            {
                Console.WriteLine("XmlSaveLoad.LoadXml() Error!\r\n" + e.Message);
                return default(T);
            }
        }
    }
}
