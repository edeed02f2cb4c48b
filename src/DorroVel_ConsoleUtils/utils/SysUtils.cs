using System;
using System.IO;

namespace DorroVel.utils
{
    public static class SysUtils
    {
        //
        // The settings/communication.xml keeps the last used communication port
        //
        public static string GetCommunicationXmlFile()
        {
            return Path.Combine(Environment.CurrentDirectory, "settings", "communication.xml");
        }

        //
        // Make sure the settings directory exists
        //
        public static bool SystemInitialize()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GetCommunicationXmlFile()));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
