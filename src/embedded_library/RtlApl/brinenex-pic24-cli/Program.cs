/*
 * Reads a line-based key=value configuration file and drives an external compiler toolchain
 * through its steps: compile sources, link them into an ELF image, convert that image to a hex
 * file, archive objects into a library, flash a hex file through a bootloader, restart the board,
 * open a serial terminal and report memory use. Main turns the arguments into flags and one
 * configuration path, then runs the steps in a fixed order and ends at the first build, compile,
 * flash, library or restart step that returns false. Every step reads its settings through
 * GetConfigParam, which keeps the lines of the last file it read in two static fields. External
 * tools are started through RunCommandLine, and success or failure is decided by searching their
 * combined error and standard output text. The build path is DoCompileOnly_, then DoLink (which
 * writes elf.elf, map.map and mem.xml into OUT_DIR), then DoCreateHex, and the memory report
 * afterwards parses the mem.xml left by the link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorroVel.utils;
using System.Diagnostics;
using System.Threading;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorroVel
{
    /// <summary>
    /// Static-only class. The only state shared between calls is the configuration cache held in
    /// the two fields below; the command flags and the chosen configuration path are locals of Main
    /// that are passed down as arguments.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Path of the file whose lines are cached in __configLines. GetConfigParam compares the
        /// requested path with this value as a plain string, so "app.cfg" and an absolute path to
        /// the same file count as two different files and cause a second read.
        /// </summary>
        private static string __configFile = "";
        /// <summary>
        /// Raw lines of the cached file. They are read once for each distinct path, and every later
        /// lookup with the same path scans these lines instead of reading the disk again, so
        /// changes made to the file later in the same run are not seen.
        /// </summary>
        private static string[] __configLines = null;

        //
        // Parsing the configuration file
        //
        private static List<string> GetConfigParam(string configFile, string token)
        {
            // Values are collected in file order. Each matching line adds one entry, so repeated
            // keys such as SRC_FILE, INC_DIR and LIB_FILE give several values, while callers that
            // need one value take [0], which is the first occurrence in the file.
            List<string> param = new List<string> { };

            // The file is read again only when the path changes. The path is stored before the
            // read, and if the read fails, an empty list is returned. That is different from the
            // one-element list returned for a key that is simply not present.
            if (configFile != __configFile)
            {
                try
                {
                    __configFile = configFile;
                    __configLines = File.ReadAllLines(configFile);
                }
                catch (Exception ex)
                {
                    BrinenexPrint.PrintError("Error: Could'n read the configuration file " + quote(configFile) + "(" + ex.Message + ")");
                    return param;
                }
            }

            bool found = false;
            // Each line is matched on its own. A value cannot continue onto the next line, and the
            // whole file is scanned on every call, even after a match.
            foreach (string line in __configLines)
            {
                string tmpLine = line.Trim();

                // Ignore empty lines
                if (tmpLine == "") continue;

                // Clean comments and treat only config params
                tmpLine = tmpLine.Replace("\"", "");
                // Worked example: the line `SRC_FILE = "..\src\main.c"  # app` loses its quotes,
                // and its backslashes become slashes, giving `SRC_FILE = ../src/main.c  # app`.
                // Because the conversion to slashes comes before the comment cuts, a doubled
                // backslash in a value also becomes "//" and ends the line at that point.
                tmpLine = tmpLine.Replace('\\', '/');
                // Everything from the first '#' is dropped, and then everything from the first
                // "//". With the example above, only `SRC_FILE = ../src/main.c` remains. No
                // quoting protects a '#' inside a value, because the quotes have already been
                // removed.
                tmpLine = tmpLine.Split(new string[] { "#" }, StringSplitOptions.None)[0].Trim();
                tmpLine = tmpLine.Split(new string[] { "//" }, StringSplitOptions.None)[0].Trim();

                // Ignore empty lines
                if ((tmpLine.IndexOf("//") == 0) || (tmpLine.IndexOf("#") == 0) || (tmpLine == "")) continue;

                // Ignore lines with no param
                if (tmpLine.IndexOf("=") < 0) continue;

                // Get the param afte '='
                string paramStr = tmpLine.Substring(tmpLine.IndexOf("=") + 1).Trim();

                // Find and get the param string in the line started with the token
                if (tmpLine.Substring(0, tmpLine.IndexOf("=")).Trim() == token.Trim())
                {
                    // The key is the text before the first '=', trimmed and compared
                    // case-sensitively with the trimmed token. The value is everything after that
                    // first '=', so a value may itself contain '='. For example, `OUT_DIR = ./a=b`
                    // matches the token "OUT_DIR" and adds "./a=b".
                    param.Add(paramStr);
                    found = true;
                }
            }

            if (!found)
            {
                // A missing key gives a single "" entry, so lookups that index [0] do not throw,
                // and callers read "" as "not set". XC16_DIR falls back to the default folder,
                // HEAP_SIZE leaves out --heap, and empty INC_DIR or LIB_FILE entries are skipped
                // when commands are built.
                param.Add("");
            }

            return param;
        }

        //
        // Print the BRINENEX-PIC24 CLI version information
        //
        private static void PrintVersion()
        {
            // This full banner is printed as the first action of every run, before the arguments
            // are parsed, so it also appears above a command-line syntax error.
            BrinenexPrint.PrintVersion("+-------------------------------------+");
            BrinenexPrint.PrintVersion("|        BRINENEX-PIC24-CLI v1.1.2         |");
            BrinenexPrint.PrintVersion("|    Asst.Prof.Dr.Alex Example        |");
            BrinenexPrint.PrintVersion("|        Sample Devices Group         |");
            BrinenexPrint.PrintVersion("|             (DorroVel)               |");
            BrinenexPrint.PrintVersion("|          Example Institute          |");
            BrinenexPrint.PrintVersion("|          15 March, 2020             |");
            BrinenexPrint.PrintVersion("+-------------------------------------+");
        }

        private static void PrintShortVersion()
        {
            // Short banner printed only for -version. It comes after any build, compile, flash,
            // library or restart steps, because Main runs those steps first.
            BrinenexPrint.PrintSuccess("+-------------------------------------+");
            BrinenexPrint.PrintSuccess("|         BRINENEX-PIC24-CLI v1.1.2        |");
            BrinenexPrint.PrintSuccess("|            15 March, 2020           |");
            BrinenexPrint.PrintSuccess("+-------------------------------------+");
        }

        //
        // Print the usage
        //
        private static void PrintUsage()
        {
            // Help text. Main prints it for -help, and also when no recognized command appeared
            // among the arguments (including a run with no arguments at all).
            BrinenexPrint.PrintWithColor("Usages:", ConsoleColor.Yellow);
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -build <config_file>      -   Build, create *.hex and other object files");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -compile <config_file>    -   Compile, compile source files");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -flash <config_file>      -   Flash, write *.hex to microcontroller");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -update <config_file>     -   Build and Flash, like -build -flash");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -hex <hex_file>           -   Flash, write *.hex to microcontroller");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -monitor                  -   Open monitor/console window and connect to the MCU");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -restart                  -   Restart the microcontroller");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -help                     -   Print this message");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -version                  -   Print version");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -library <libbuild_file>  -   Create a library file *.a");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -clean <config_file>      -   Delete all temporal object files in the ouput directory");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli <-cmd1 -cmd2 -cmdk>       -   The combination of commands can be used");
            BrinenexPrint.PrintWithColor("\r\nExamples:", ConsoleColor.Yellow);
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -build                    -   Build with default configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -compile                  -   Compile with default configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -flash                    -   Flash with default configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -update                   -   Build & Flash with default configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -build -flash             -   Build & Flash with default configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -build config.cfg         -   Build with the configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -flash config.cfg         -   Flash with the configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -library libbuild.cfg     -   Create a library with the configuration file (libbuild.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -library                  -   Create a library with default configuration file (libbuild.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -clean                    -   Delete all temporal files with default configuration file (config.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -cleanup                  -   Delete all temporal directories including \"output\" and \"settings\" directories");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -clean libbuild.cfg       -   Delete all temporal files with default configuration file (libbuild.cfg)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -memory                   -   Print memory information (Length, Used, and Free)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -restart                  -   Restart the MCU");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -version                  -   Print version");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -help                     -   Print short-help (this message)");
            BrinenexPrint.PrintNormal("  brinenex-pic24-cli -newupdate                -   Print new update information");
        }

        //
        // Print New Updates
        //
        private static void PrintNewUpdates()
        {
            // Fixed change-log text printed for -newupdate. It reads no configuration and has no
            // other effect.
            BrinenexPrint.PrintWithColor("\r\nNew Update (v1.0.6, 11 March, 2018):", ConsoleColor.Magenta);
            BrinenexPrint.PrintNormal(" - The \"-monitor\" command can load the last used pot (the same port used by \"-flash\".");
            BrinenexPrint.PrintWithColor("\r\nNew Update (v1.0.7, 12 March, 2018):", ConsoleColor.Magenta);
            BrinenexPrint.PrintNormal(" - Fixed display alignment displayed on terminal, e.g.; main.c --> main.o.");
            BrinenexPrint.PrintNormal(" - Added \"-memory\" used for report memory (both data and prpgram memory).");
            BrinenexPrint.PrintWithColor("\r\nNew Update (v1.0.8, 22 March, 2018):", ConsoleColor.Magenta);
            BrinenexPrint.PrintNormal(" - The \"-monitor\" loads communication properties from the configuration file first.");
            BrinenexPrint.PrintNormal("   If the configuration file or communication parameters are not provided, the auto-scan will be started.");
            BrinenexPrint.PrintWithColor("\r\nNew Update (v1.1.0, 02 February, 2020):", ConsoleColor.Magenta);
            BrinenexPrint.PrintNormal(" - File listing display is changed to one item per line.");
            BrinenexPrint.PrintNormal(" - Recompiled under Visual Studio 2019.");
            BrinenexPrint.PrintWithColor("\r\nNew Update (v1.1.1, 19 February, 2020):", ConsoleColor.Magenta);
            BrinenexPrint.PrintNormal(" - Add files and directory checking in the library building perocess to avoid operation errors.");
            BrinenexPrint.PrintNormal(" - Add compile only option \"-compile\" for increasing compilation operation (syntax checking).");
            BrinenexPrint.PrintNormal(" - Add reporting of memory information after the build operation is completed (like \"-memory\").");
            BrinenexPrint.PrintNormal(" - Add cleaning option to remove all temporal object files in the output directory, OUT_DIR.");
            BrinenexPrint.PrintWithColor("\r\nNew Update (v1.1.2, 15 March, 2020):", ConsoleColor.Magenta);
            BrinenexPrint.PrintNormal(" - The config file will be generated automatically if it does not exist in the current directory.");
            BrinenexPrint.PrintNormal(" - Add \"-cleanup\" option to remove temporal directories, the \"output\" and \"settings\"");
        }

        //
        // Get the default XC16 directory
        //
        private static string GetDefaultXC16Dir()
        {
            // Compiler folder used whenever XC16_DIR is missing or empty in the configuration. The
            // compile, link and hex steps still fall back to a bare executable name resolved from
            // the PATH when the expected file is not in this folder.
            return "C:/dorrovel/embedded/compilers/xc16";
        }

        //
        // Get the default configuration file
        //
        private static string GetDefaultConfigFile()
        {
            return "C:/dorrovel/embedded/brinenex-rtlos/configs/config.cfg";
        }

        //
        // Generate the default config file
        //
        private static string GenerateConfigFile()
        {
            BrinenexPrint.PrintInfo("+ -------------------------------------+");
            BrinenexPrint.PrintInfo("|     Generate Configuration File      |");
            BrinenexPrint.PrintInfo("+ -------------------------------------+");
            // The generated file always goes to config.cfg in the current working directory. The
            // WriteAllText call below replaces any existing file, so -gencfg overwrites a present
            // config.cfg, whereas TakeConfigFile only calls here when no such file exists.
            string configFilePath = Path.Combine(Environment.CurrentDirectory, "config.cfg");

            //
            // Generate the new config.cfg
            //
            string configCfgFile = @"
# ************************************************************
# Template of configuration file                             *
# ************************************************************
# * File:    config.cfg (Used to build APP firmware)         *
# * Author:  Asst.Prof.Dr.Alex Example                       *
# *          Sample Devices Group                            *
# *          DorroVel, INC, Example Institute                 *
# * Update:  18 February 2020                                *
# * Update:  15 March 2020                                   *
# ************************************************************


# ************************************************************
# Application Source File and Include Directory
# ************************************************************
SRC_FILE = ./main.c
INC_DIR  = .


# ************************************************************
# BRINENEX Source File and Include Directory
# ************************************************************
SRC_FILE = ../../../library/BRINENEX/brinenex.c
INC_DIR  = ../../../library/BRINENEX


# ************************************************************
# Board Support Package (BSP) library and header files
# ************************************************************
LIB_FILE = ../../../library/BSP/dist/libs/brinenex-pic24-bsp.a
INC_DIR  = ../../../library/BSP/header


# ************************************************************
# Real-Time Library (RTL) and header files
# ************************************************************
#
LIB_FILE = ../../../library/RTL/dist/libs/brinenex-pic24-rtl.a
INC_DIR  = ../../../library/RTL/header


# ************************************************************
# FreeRTOS Library and header files
# ************************************************************
LIB_FILE = ../../../library/RTOS/dist/libs/brinenex-pic24-rtos.a
INC_DIR  = ../../../library/RTOS
INC_DIR  = ../../../library/RTOS/Source/include
INC_DIR  = ../../../library/RTOS/Source/portable/MPLAB/PIC24_dsPIC


# ************************************************************
# IoT Library and header files
# ************************************************************
LIB_FILE = ../../../library/IoT/dist/libs/brinenex-pic24-iot.a
INC_DIR  = ../../../library/IoT/header


# ************************************************************
# CMD Library and header files
# ************************************************************
LIB_FILE = ../../../library/CMD/dist/libs/brinenex-pic24-cmd.a
INC_DIR  = ../../../library/CMD/header


# ************************************************************
# Linker script file for the PIC24FJ48GA002 (boot-loader supported)
# ************************************************************
LNK_FILE = ../../../library/BSP/linker/24FJ48GA002.gld


# ************************************************************
# Heap memory size (3k, 1024*3)
# ************************************************************
HEAP_SIZE = 3096


# ************************************************************
# Additional Options
# ************************************************************
MCU_PART  = 24FJ48GA002
OUT_DIR   = ./output/objects
HEX_FILE  = ./output/firmware.hex
#XC16_DIR = C:\Program Files\Microchip\xc16\v1.50\bin


# ************************************************************
# Serial port based debugging options (-monitor)
# ************************************************************
#COM_NAME = COM5
#COM_BAUD = 115200


# *****
# EOF
# *****
";
            // The template text begins with a line break and uses the same key=value and '#'
            // comment format that GetConfigParam parses. It repeats SRC_FILE, INC_DIR and
            // LIB_FILE, and it leaves XC16_DIR, COM_NAME and COM_BAUD commented out, so the
            // defaults in this class apply to them.
            try
            {
                File.WriteAllText(configFilePath, configCfgFile);
                BrinenexPrint.PrintSuccess("The \"config.cfg\" is created.");
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError(ex.Message);
            }

            // The path is returned whether or not the write succeeded. A failure is only printed,
            // and a later File.Exists check in the step that uses the file reports the missing
            // configuration.
            return configFilePath;
        }

        //
        // Check the default configuration file
        //
        private static string TakeConfigFile()
        {
            // This is the configuration used whenever a command has no usable file argument. It is
            // always config.cfg in the current directory, not the path returned by
            // GetDefaultConfigFile.
            string configFile = Path.Combine(Environment.CurrentDirectory, "config.cfg");

            //
            // Generate the new config.cfg
            //
            if (!File.Exists(configFile))
            {
                BrinenexPrint.PrintWarning("\nWarining: No configuration file is found, generate the default one.");
                // A template is written only when the file is missing. The returned path is the
                // same current-directory file in either case, so parsing continues even if
                // generation failed.
                GenerateConfigFile();
            }

            return configFile;
        }

        //
        //  Remove all files and directories in the directory, dirName
        //
        private static bool RemoveFilesInDirectory(string dirName)
        {
            //
            // Delete all existing files and directories in the OUT_DIR directory
            //
            try
            {
                // All files are deleted first, then all subdirectories recursively, but dirName
                // itself stays. Any exception stops the work part way, prints the error and
                // returns false, so some entries may already have been removed by then.
                DirectoryInfo di = new DirectoryInfo(dirName);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't clean/access the output directory " + quote(dirName) + "(" + ex.Message + ")");
                return false;
            }
            return true;
        }

        //
        // Clean Project
        //
        private static bool CleanProject()
        {
            // Both folders are fixed names under the current directory and do not depend on
            // OUT_DIR in any configuration file.
            string outDir = Path.Combine(Environment.CurrentDirectory, "output");
            string setDir = Path.Combine(Environment.CurrentDirectory, "settings");

            BrinenexPrint.PrintInfo("+ -------------------------------------+");
            BrinenexPrint.PrintInfo("|          Cleaning Project            |");
            BrinenexPrint.PrintInfo("+ -------------------------------------+");

            // Delete the output directory
            if (Directory.Exists(outDir))
            {
                BrinenexPrint.PrintWarning("Deleting " + outDir);
                // Directory.Delete without the recursive flag needs an empty directory, which is
                // why the folder is emptied first. The bool returned by RemoveFilesInDirectory is
                // not checked here, and the method reports success on every path it reaches.
                RemoveFilesInDirectory(outDir);
                Directory.Delete(outDir);
            }
            // Delete the settings directory
            if (Directory.Exists(setDir))
            {
                BrinenexPrint.PrintWarning("Deleting " + setDir);
                RemoveFilesInDirectory(setDir);
                Directory.Delete(setDir);
            }
            BrinenexPrint.PrintSuccess("Cleaning done.");
            return true;
        }

        //
        // Main entry point
        //
        private static void Main(string[] args)
        {
            // Printed before any argument is examined, so every invocation starts with the banner.
            PrintVersion();

            // The Do* flags only record what was asked for. Apart from -cleanup and -gencfg, no
            // action runs inside the parsing loop; all other steps run afterwards in the fixed
            // order below.
            bool DoBuildOnly = false;
            bool DoCompileOnly = false;
            bool DoFlashOnly = false;
            bool DoPrintUsage = false;
            bool DoPrintVersion = false;
            bool DoPrintNewUpdate = false;
            bool DoRestartMcu = false;
            bool DoLibraryOnly = false;
            bool DoMonitorWindow = false;
            bool DoMemoryInfo = false;
            bool DoCleanTmpFiles = false;
            bool DoCommandFound = false;

            // Every command that takes a file overwrites this variable, so the last one wins, and
            // all deferred steps receive that same value. For example, "-build a.cfg -flash b.cfg"
            // both builds and flashes with b.cfg.
            string configFile = "";
            // Set only by -hex, and cleared by -flash or -update when they are the last argument.
            // DoFlash uses it only while configFile is still "".
            string hexFile = "";

            //
            // Parse the command line arguments
            //
            for (int i = 0; i < args.Length; i++)
            {
                // Matching ignores case and surrounding spaces. An argument that matches no case
                // is ignored silently, so a stray word does not cause an error as long as some
                // recognized command is present.
                switch (args[i].Trim().ToLower())
                {
                    case "-build":
                        try
                        {
                            // The next argument is consumed as the configuration file unless it
                            // starts with '-'. In that case the default file is used and i is
                            // stepped back so the flag is parsed next. Example: for "-build
                            // -flash", args[1] is "-flash", i returns to 0, and the loop then
                            // reaches -flash. With no next argument, args[i] throws
                            // IndexOutOfRangeException, and the catch uses the default file.
                            i++;
                            if (args[i][0] != '-')
                            {
                                configFile = args[i];
                            }
                            else
                            {
                                configFile = TakeConfigFile();

                                // go back to re-parse the next command
                                i--;
                            }
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                        }
                        DoCommandFound = true;
                        DoBuildOnly = true;
                        // -build also asks for the memory report. That report reads the mem.xml
                        // written by the link step, so it shows the image just built.
                        DoMemoryInfo = true;
                        break;

                    case "-compile":
                        try
                        {
                            // Same argument rule as -build. Only compilation is requested, with no
                            // link, hex file or memory report.
                            i++;
                            if (args[i][0] != '-')
                            {
                                configFile = args[i];
                            }
                            else
                            {
                                configFile = TakeConfigFile();

                                // go back to re-parse the next command
                                i--;
                            }
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                        }
                        DoCommandFound = true;
                        DoCompileOnly = true;
                        break;

                    case "-flash":
                        try
                        {
                            // Same argument rule as -build. When -flash is the last argument, the
                            // catch also clears hexFile, which discards a -hex value given
                            // earlier.
                            i++;
                            if (args[i][0] != '-')
                            {
                                configFile = args[i];
                            }
                            else
                            {
                                configFile = TakeConfigFile();

                                // go back to re-parse the next command
                                i--;
                            }
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                            hexFile = "";
                        }
                        DoCommandFound = true;
                        DoFlashOnly = true;
                        break;

                    case "-hex":
                        try
                        {
                            // The next argument is taken as the hex path without checking whether
                            // it is a flag. Because DoFlash reads HEX_FILE from any configuration
                            // file it is given, this path matters only while configFile stays "".
                            // So "-hex fw" alone flashes fw.hex, whereas "-build -hex fw" flashes
                            // the configuration's HEX_FILE. With no argument, the default
                            // configuration supplies HEX_FILE.
                            i++;
                            hexFile = args[i];
                        }
                        catch
                        {
                            hexFile = "";
                            configFile = TakeConfigFile();
                        }
                        DoCommandFound = true;
                        DoFlashOnly = true;
                        break;

                    case "-library":
                        try
                        {
                            // For -library, -monitor and -clean, the following argument is always
                            // consumed as the file name, even when it begins with '-'. "-clean
                            // -build" therefore treats "-build" as a configuration name and never
                            // builds. The default file is used only when no argument follows.
                            i++;
                            configFile = args[i];
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                        }
                        DoCommandFound = true;
                        DoLibraryOnly = true;
                        break;

                    case "-monitor":
                        try
                        {
                            i++;
                            configFile = args[i];
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                        }
                        DoCommandFound = true;
                        DoMonitorWindow = true;
                        break;

                    case "-clean":
                        try
                        {
                            i++;
                            configFile = args[i];
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                        }
                        DoCommandFound = true;
                        DoCleanTmpFiles = true;
                        break;

                    case "-update":
                        try
                        {
                            // Same argument rule as -build. It sets both the build and flash flags
                            // but not the memory report, so of the two commands only -build prints
                            // memory usage.
                            i++;
                            if (args[i][0] != '-')
                            {
                                configFile = args[i];
                            }
                            else
                            {
                                configFile = TakeConfigFile();

                                // go back to re-parse the next command
                                i--;
                            }
                        }
                        catch
                        {
                            configFile = TakeConfigFile();
                            hexFile = "";
                        }
                        DoCommandFound = true;
                        DoBuildOnly = true;
                        DoFlashOnly = true;
                        break;

                    case "-restart":
                        try
                        {
                            // -restart takes no argument, and the following argument is parsed
                            // normally.
                            DoRestartMcu = true;
                        }
                        catch
                        {
                            DoRestartMcu = true;
                        }
                        DoCommandFound = true;
                        break;

                    case "-version":
                        DoPrintVersion = true;
                        DoCommandFound = true;
                        break;

                    case "-help":
                        DoCommandFound = true;
                        DoPrintUsage = true;
                        break;

                    case "-newupdate":
                        DoCommandFound = true;
                        DoPrintNewUpdate = true;
                        break;

                    case "-memory":
                        // When -memory is used without any file command, configFile stays "", and
                        // PrintMemoryInformation then falls back to config.cfg in the current
                        // directory.
                        DoCommandFound = true;
                        DoMemoryInfo = true;
                        break;

                    case "-cleanup":
                        DoCommandFound = true;
                        // This runs immediately during parsing, so the output and settings folders
                        // are removed before any deferred step, whatever the argument position.
                        // "-build -cleanup" deletes them first, and the build then recreates
                        // OUT_DIR.
                        CleanProject();
                        break;

                    case "-gencfg":
                        DoCommandFound = true;
                        // Also runs immediately and replaces config.cfg before any deferred step
                        // reads it, so "-gencfg -build" builds from the fresh template.
                        GenerateConfigFile();
                        break;

                    default:
                        break;
                }
            }

            //
            // Do the -build
            //
            if (DoBuildOnly)
            {
                // From here the steps run in this fixed order whatever the argument order was. A
                // false result from build, compile, flash, library or restart ends Main, so
                // "-update" does not flash after a failed build. The print, memory, monitor and
                // clean steps do not stop later steps.
                if (!DoBuild(configFile))
                {
                    return;
                }
            }

            //
            // Do the -compile
            //
            if (DoCompileOnly)
            {
                // DoBuild already compiles, so giving both -build and -compile compiles the
                // sources a second time.
                if (!DoCompileOnly_(configFile))
                {
                    return;
                }
            }

            //
            // Do the -flash
            //
            if (DoFlashOnly)
            {
                // After a build, the hex file flashed here is the HEX_FILE that DoCreateHex has
                // just written, since DoFlash reads it from the same configuration.
                if (!DoFlash(hexFile, configFile))
                {
                    return;
                }
            }

            //
            // Do the -library
            //
            if (DoLibraryOnly)
            {
                if (!DoLibrary(configFile))
                {
                    return;
                }
            }

            //
            // Restart MCU
            //
            if (DoRestartMcu)
            {
                if (!DoRestart())
                {
                    return;
                }
            }

            //
            // Print version
            //
            if (DoPrintVersion)
            {
                PrintShortVersion();
            }

            //
            // Print usage
            //
            if (DoPrintUsage)
            {
                PrintUsage();
            }

            //
            // Print new update
            //
            if (DoPrintNewUpdate)
            {
                PrintNewUpdates();
            }

            //
            // Print memory information
            //
            if (DoMemoryInfo)
            {
                // Runs even when no build happened in this run, and then reports the mem.xml left
                // by an earlier link.
                PrintMemoryInformation(configFile);
            }

            //
            // Run the terminal
            //
            if (DoMonitorWindow)
            {
                // The terminal loop blocks until input ends or the serial port reports an error,
                // so a requested clean runs only after the terminal closes.
                RunTerminal(configFile);
            }

            //
            // Do clean operation
            //
            if (DoCleanTmpFiles)
            {
                DoClean(configFile);
            }

            // Error command-line arguments
            if (args.Length == 0) DoCommandFound = false;
            // Every recognized case sets DoCommandFound, so this error appears only when no
            // argument matched a command. In that case none of the steps above did anything.
            if (!DoCommandFound)
            {
                BrinenexPrint.PrintError("Error: The Command-linne syntax error");
                PrintUsage();
                return;
            }
        }

        /// <summary>
        /// Compile-only step: it resolves the configuration file, reads and prints the settings,
        /// then calls DoCompile. DoBuild also calls this as its compile stage, so a build prints
        /// the same summary. A name without an extension gets ".cfg" appended, so "-compile app"
        /// reads app.cfg.
        /// </summary>
        private static bool DoCompileOnly_(string configFile)
        {
            // The time reported as "Reading configuration file finished" covers the key lookups
            // and the whole summary printout, including the fixed pauses below.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();

            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|    Processing configuration file    |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            string McuPartNo = "";
            string OutputDir = "";
            string GldFile = "";
            string OutputHex = "";
            string CompilerDir = ""; // The XC16 directory
            string HeapSize = "";
            List<string> srcFiles = new List<string> { };
            List<string> IncludeDirs = new List<string> { };
            List<string> LibFiles = new List<string> { };

            //
            // Get the config file
            //
            if (Path.GetExtension(configFile) == "")
            {
                configFile += ".cfg";
            }
            if (!File.Exists(configFile))
            {
                BrinenexPrint.PrintError("Error: Couldn't access/open the config file " + quote(configFile));
                return false;
            }

            //
            // Get the firmware source file paths
            //
            srcFiles = GetConfigParam(configFile, "SRC_FILE");

            //
            // Get the linker script file path
            //
            GldFile = GetConfigParam(configFile, "LNK_FILE")[0];

            //
            // Get the library files
            //
            LibFiles = GetConfigParam(configFile, "LIB_FILE");

            //
            // Get the hex file path
            //
            OutputHex = GetConfigParam(configFile, "HEX_FILE")[0];

            //
            // Get the directory contains obj files
            //
            OutputDir = GetConfigParam(configFile, "OUT_DIR")[0];

            //
            // Get the part number of the target microcontroller, e.g., pic24f16ks202
            //
            McuPartNo = GetConfigParam(configFile, "MCU_PART")[0];

            //
            // Get directory of the compiler, C:\Program Files\Microchip\xc16\v1.26\bin
            //
            CompilerDir = GetConfigParam(configFile, "XC16_DIR")[0];
            // An empty XC16_DIR, which is also what a missing key gives, selects the built-in
            // default folder.
            if (String.IsNullOrEmpty(CompilerDir))
            {
                CompilerDir = GetDefaultXC16Dir();
            }

            //
            // Get include directory, C:\...\ecc-pic24-lib
            //
            IncludeDirs = GetConfigParam(configFile, "INC_DIR");

            //
            // Get the heap size
            //
            HeapSize = GetConfigParam(configFile, "HEAP_SIZE")[0];

            //
            // Report summary
            //
            BrinenexPrint.PrintNormal("McuPartNo    -->  " + quote(McuPartNo));
            // Fixed 50 ms pauses between summary lines only slow down the display. Six of them add
            // at least 300 ms to the reported configuration time.
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("GldFile      -->  " + quote(GldFile));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("HexFile      -->  " + quote(OutputHex));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("OutputDir    -->  " + quote(OutputDir));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("XC16Dir      -->  " + quote(CompilerDir));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("HeapSize     -->  " + quote(HeapSize));
            Thread.Sleep(50);
            // Generate a list C source files for generateting obj files
            BrinenexPrint.PrintNormal("SourceFile   -->  ", 0);
            int max_space = get_max_space(srcFiles);
            int count = 0;
            foreach (string file in srcFiles)
            {
                count++;
                string space = " ";
                // Source lines are separated by a single space rather than padded. Each line
                // except the last is followed by a newline and an indented arrow, so each value
                // sits on its own row.
                BrinenexPrint.PrintNormal(quote(file) + (count < srcFiles.Count ? " " : "") + space, 0);
                if (count < srcFiles.Count)
                {
                    BrinenexPrint.PrintNormal("\r\n             -->  ", 0);
                }
            }
            BrinenexPrint.PrintNormal("");
            max_space = get_max_space(IncludeDirs);
            count = 0;
            BrinenexPrint.PrintNormal("IncludeDirs  -->  ", 0);
            foreach (string info in IncludeDirs)
            {
                count++;
                // get_space compares the full path length with max_space, which comes from
                // file-name parts only. For IncludeDirs "." and "../lib/RTOS", max_space is 4
                // ("RTOS"), so "." gets three spaces and the longer path gets none.
                string space = get_space(info, max_space);
                BrinenexPrint.PrintNormal(quote(info) + (count < IncludeDirs.Count ? " " : "  ") + space, 0);
                if (count < IncludeDirs.Count)
                {
                    BrinenexPrint.PrintNormal("\r\n             -->  ", 0);
                }
            }
            BrinenexPrint.PrintNormal("");
            max_space = get_max_space(LibFiles);
            count = 0;
            BrinenexPrint.PrintNormal("LibraryFiles -->  ", 0);
            foreach (string lib in LibFiles)
            {
                count++;
                string space = get_space(lib, max_space);
                // Library entries end with ", " on every row but the last, which ends with two
                // spaces instead.
                BrinenexPrint.PrintNormal(quote(lib) + (count < LibFiles.Count ? ", " : "  ") + space, 0);
                if (count < LibFiles.Count)
                {
                    BrinenexPrint.PrintNormal("\r\n             -->  ", 0);
                }
            }
            BrinenexPrint.PrintNormal("");

            //
            // Configuration file parsing is done.
            //
            BrinenexPrint.PrintSuccess("Reading configuration file finished [" + stopwatch.ElapsedMilliseconds.ToString() + " mS]");

            //
            // Generate a list C source files for generateting obj files
            //
            List<string> objFiles = new List<string> { };

            //
            // Generating a list of obj files for linking, generated from the list of c files
            //
            foreach (string file in srcFiles)
            {
                objFiles.Add(OutputDir + "/" + Path.GetFileNameWithoutExtension(file) + ".o");
            }

            //
            // Compile each source code file
            //
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|       Compiling source file(s)      |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            // Any compile error returns false here, and Main then ends without running later
            // steps.
            if (!DoCompile(CompilerDir, srcFiles, McuPartNo, OutputDir, IncludeDirs))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Build step: compile, link, then convert to hex, stopping at the first stage that returns
        /// false. It reads the configuration itself to get the link and hex inputs, and then
        /// DoCompileOnly_ reads the same keys again from GetConfigParam's cache and compiles the
        /// sources.
        /// </summary>
        private static bool DoBuild(string configFile)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();

            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|    Processing configuration file    |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            string McuPartNo = "";
            string OutputDir = "";
            string GldFile = "";
            string OutputHex = "";
            string CompilerDir = ""; // The XC16 directory
            string HeapSize = "";
            List<string> srcFiles = new List<string> { };
            List<string> IncludeDirs = new List<string> { };
            List<string> LibFiles = new List<string> { };

            //
            // Get the config file
            //
            if (Path.GetExtension(configFile) == "")
            {
                configFile += ".cfg";
            }
            if (!File.Exists(configFile))
            {
                BrinenexPrint.PrintError("Error: Couldn't access/open the config file " + quote(configFile));
                return false;
            }

            //
            // Get the firmware source file paths
            //
            srcFiles = GetConfigParam(configFile, "SRC_FILE");

            //
            // Get the linker script file path
            //
            GldFile = GetConfigParam(configFile, "LNK_FILE")[0];

            //
            // Get the library files
            //
            LibFiles = GetConfigParam(configFile, "LIB_FILE");

            //
            // Get the hex file path
            //
            OutputHex = GetConfigParam(configFile, "HEX_FILE")[0];

            //
            // Get the directory contains obj files
            //
            OutputDir = GetConfigParam(configFile, "OUT_DIR")[0];

            //
            // Get the part number of the target microcontroller, e.g., pic24f16ks202
            //
            McuPartNo = GetConfigParam(configFile, "MCU_PART")[0];

            //
            // Get directory of the compiler, C:\Program Files\Microchip\xc16\v1.26\bin
            //
            CompilerDir = GetConfigParam(configFile, "XC16_DIR")[0];
            // Same fallback as in DoCompileOnly_. Both must resolve the same folder, because the
            // objects compiled there are linked here with the compiler found in this folder.
            if (String.IsNullOrEmpty(CompilerDir))
            {
                CompilerDir = GetDefaultXC16Dir();
            }

            //
            // Get include directory, C:\...\ecc-pic24-lib
            //
            IncludeDirs = GetConfigParam(configFile, "INC_DIR");

            //
            // Get the heap size
            //
            HeapSize = GetConfigParam(configFile, "HEAP_SIZE")[0];

            //
            // Generating a list of obj files for linking, generated from the list of c files
            //
            List<string> objFiles = new List<string> { };
            foreach (string file in srcFiles)
            {
                // Object paths follow the same rule DoCompile uses for -o, which lets DoLink find
                // them. For example, SRC_FILE ./main.c with OUT_DIR ./output/objects gives
                // ./output/objects/main.o. Two sources with the same base name in different
                // folders map to the same object file.
                objFiles.Add(OutputDir + "/" + Path.GetFileNameWithoutExtension(file) + ".o");
            }

            //
            // Compile each source code file
            //
            if (!DoCompileOnly_(configFile))
            {
                return false;
            }

            //
            // Linking
            //
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|        Linking source file(s)       |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            // The link writes elf.elf, map.map and mem.xml into OutputDir. DoCreateHex and
            // PrintMemoryInformation depend on those fixed names.
            if (!DoLink(CompilerDir, objFiles, McuPartNo, OutputDir, GldFile, LibFiles, IncludeDirs, HeapSize))
            {
                return false;
            }


            //
            // Create the hex file
            //
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|          Creating hex file          |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            // A missing elf.elf from a link that produced no image is caught inside DoCreateHex,
            // which returns false.
            if (!DoCreateHex(CompilerDir, OutputDir, OutputHex))
            {
                return false;
            }

            return true;
        }

        //
        // Do syntax chekcing (compiling)
        //
        private static bool DoCompile(string CompilerDir, List<string> srcFiles, string McuPartNo, string OutputDir, List<string> IncludeDirs)
        {
            //
            // Check the compiler
            //
            string compilerFile = CompilerDir + "/xc16-gcc.exe";
            // The compiler is looked up as CompilerDir/xc16-gcc.exe. If that file is absent, the
            // bare name is run with no arguments and accepted only if its output mentions "no
            // input files". RunCommandLine returns "" when a start fails, so a name that cannot be
            // resolved fails this test.
            if (!File.Exists(compilerFile))
            {
                compilerFile = "xc16-gcc.exe";
                string check = RunCommandLine(compilerFile, "").Trim();
                if (!check.Contains("no input files"))
                {
                    BrinenexPrint.PrintError("Error: DoCompile(): Couldn't find the compiler " + quote(compilerFile));
                    return false;
                }
            }

            //
            // Generate the compiling command with arguments
            //
            List<string> commandsList = new List<string> { };
            try
            {
                // Create the OUT_DIR if it's not existing in the project
                if (!Directory.Exists(OutputDir))
                {
                    // CreateDirectory also creates any missing parent folders. The existence check
                    // after it is a second guard before files are written there.
                    Directory.CreateDirectory(OutputDir);

                    // If the directory is still not existing, return error
                    if (!Directory.Exists(OutputDir))
                    {
                        BrinenexPrint.PrintError("Error: Couldn't crerate the output directory " + quote(OutputDir));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't access/crerate the output directory " + quote(OutputDir) + "(" + ex.Message + ")");
                return false;
            }

            // Delete all existing files and directories in the OUT_DIR directory
            try
            {
                // Each compile empties OutputDir completely, including subfolders and any earlier
                // elf, map, mem.xml or hex placed there. Every run is therefore a full rebuild,
                // and OUT_DIR must not point at a folder holding files that need to be kept.
                DirectoryInfo di = new DirectoryInfo(OutputDir);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't clean/access the output directory " + quote(OutputDir) + "(" + ex.Message + ")");
                return false;
            }

            // Generate the compiling command with arguments
            commandsList = new List<string> { };
            foreach (string file in srcFiles)
            {
                // Generating the commad-line argument from the input source file list
                string commands = "";
                // Example command for ./main.c, OUT_DIR ./output/objects, part 24FJ48GA002 and
                // INC_DIR ".": `"./main.c" -o "./output/objects/main.o" -c -mcpu=24FJ48GA002 -g
                // -omf=elf -DXPRJ_default=default -legacy-libc -I"." -O0 -msmart-io=1 -Wall
                // -msfr-warn=off`. Empty include entries add no -I option.
                commands += (quote(file) + " ");
                commands += "-o ";
                commands += (quote(OutputDir + "/" + Path.GetFileNameWithoutExtension(file) + ".o") + " ");
                commands += ("-c -mcpu=" + McuPartNo + " ");
                commands += "-g -omf=elf -DXPRJ_default=default -legacy-libc ";
                foreach (string include in IncludeDirs)
                {
                    if (include != "")
                    {
                        commands += ("-I" + quote(include) + " ");
                    }
                }
                commands += "-O0 -msmart-io=1 -Wall -msfr-warn=off";
                commandsList.Add(commands);
            }

            //
            // Run the command for compiling each source file
            //
            bool hasWarning = false;
            string[] lines = { };
            string line = "";
            string result = "";
            Stopwatch stopwatch = new Stopwatch();
            // The alignment width is the longest source file name without its folder, so the
            // arrows line up for names of different lengths.
            int max_source_space = get_max_space_name_only(srcFiles);
            long timeElapsed = 0;
            for (int i = 0; i < commandsList.Count; i++)
            {
                stopwatch.Restart();
                string srcFile = srcFiles[i];
                string src_space = get_space(Path.GetFileName(srcFile), max_source_space);
                // The object name shown here is made by replacing every ".c" in the file name with
                // ".o". It is only for display; the real object path is the one in the command.
                BrinenexPrint.PrintNormal("Compiling: " + quote(Path.GetFileName(srcFile)) + src_space + " --> " + quote((Path.GetFileName(srcFile)).Replace(".c", ".o")) + src_space + " ");
                string commands = commandsList[i];
                // Sources are compiled one at a time in SRC_FILE order, and commandsList[i] always
                // belongs to srcFiles[i]. The text printed by the compiler is the only signal used
                // to decide whether a file compiled.
                result = RunCommandLine(compilerFile, commands);
                if (!String.IsNullOrEmpty(result))
                {
                    // The output is split on CRLF, and each non-empty line is classified. A line
                    // containing "error:" is printed and makes the method return false
                    // immediately, so the remaining sources are not compiled. Any other line, such
                    // as "main.c:10: warning: unused variable" or a note, is printed as a warning
                    // and compilation continues.
                    lines = result.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    foreach (string l in lines)
                    {
                        line = l.Replace("\r", "").Replace("\n", "").Trim();
                        if (line == "") continue;
                        if (line.Contains("error:"))
                        {
                            BrinenexPrint.PrintError("Error: " + line);
                            return false;
                        }
                        else if (line.Contains("warning:"))
                        {
                            hasWarning = true;
                            BrinenexPrint.PrintWarning("Warning: " + line);
                        }
                        else
                        {
                            hasWarning = true;
                            BrinenexPrint.PrintWarning("Warning: " + line);
                        }
                    }
                }
                // Only the time spent in the compiler runs is added up. Preparing the output
                // folder is not counted in the reported total.
                timeElapsed += stopwatch.ElapsedMilliseconds;
            }
            if (hasWarning)
            {
                BrinenexPrint.PrintSuccess("Compilation finished [" + timeElapsed.ToString() + " mS]");
            }
            else
            {
                BrinenexPrint.PrintSuccess("Compilation finished [" + timeElapsed.ToString() + " mS]");
            }

            return true;
        }


        //
        // Do linking operation using xc16-gcc compiler
        //
        private static bool DoLink(string CompilerDir, List<string> objFiles, string McuPartNo, string OutputDir, string GldFile, List<string> LibFiles, List<string> IncludeDirs, string HeapSize)
        {
            string result = "";

            // Output file name
            string OutputFile = OutputDir + "/elf.elf";
            // These three names are fixed. DoCreateHex expects OUT_DIR/elf.elf, and
            // PrintMemoryInformation reads OUT_DIR/mem.xml.
            string OutputMapFile = OutputDir + "/map.map";
            string OutputMemFile = OutputDir + "/mem.xml";

            //
            // Start stopwatch to check the duration of the linking process
            //
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();
            string commands = "";

            // Check the compiler
            string compilerFile = CompilerDir + "/xc16-gcc.exe";
            // Same lookup as in DoCompile: first the configured folder, then the bare name on the
            // PATH, confirmed by the "no input files" probe.
            if (!File.Exists(compilerFile))
            {
                compilerFile = "xc16-gcc.exe";
                result = RunCommandLine(compilerFile, "").Trim();
                if (!result.Contains("no input files"))
                {
                    BrinenexPrint.PrintError("Error: DoLink(): Couldn't find the compiler " + quote(compilerFile));
                    return false;
                }
            }

            //
            // Clean all existing *.elf and *.map files in the OUT_DIR
            //
            try
            {
                // The previous outputs are removed before linking so that nothing from an older
                // link is picked up by the hex step or the memory report if this link writes
                // nothing.
                if (File.Exists(OutputFile)) File.Delete(OutputFile);
                if (File.Exists(OutputMemFile)) File.Delete(OutputMemFile);
                if (File.Exists(OutputMapFile)) File.Delete(OutputMapFile);
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't access/clean the output directory " + quote(OutputDir) + "(" + ex.Message + ")");
                return false;
            }

            //
            // Check the object files, abort if there is no file
            //
            if (objFiles.Count <= 0)
            {
                // An empty object list stops the link. So does any listed object that does not
                // exist, which happens when DoCompile did not produce it.
                BrinenexPrint.PrintError("Error: No object files");
                return false;
            }
            foreach (string objFile in objFiles)
            {
                if (!File.Exists(objFile))
                {
                    BrinenexPrint.PrintError("Error: Couldn't find the object file " + quote(objFile));
                    return false;
                }
            }

            //
            // Check for the .gld and its MCU part number
            //
            if (!File.Exists(GldFile))
            {
                BrinenexPrint.PrintError("Error: Couldn't find the linker script file " + quote(GldFile));
                return false;
            }
            try
            {
                // The linker script must contain an OUTPUT_ARCH line for the configured part,
                // compared in lower case with spaces removed. For MCU_PART 24FJ48GA002 the target
                // is `output_arch("24fj48ga002")`, so a script line `OUTPUT_ARCH ("24FJ48GA002")`
                // matches.
                string gld = "OUTPUT_ARCH(" + quote(McuPartNo) + ")";
                gld = gld.ToLower();
                bool isSupported = false;
                string[] gldLines = File.ReadAllLines(GldFile);
                foreach (string line in gldLines)
                {
                    if (line.Trim().ToLower().Replace(" ", "") == gld)
                    {
                        isSupported = true;
                        break;
                    }
                }
                if (!isSupported)
                {
                    BrinenexPrint.PrintError("Error: The linker script file " + quote(GldFile) + " not supports the MCU " + quote(McuPartNo));
                    return false;
                }
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't read the content of the linker script file " + quote(GldFile) + " (" + ex.Message + ")");
                return false;
            }

            // Report each object file this linker
            int max_source_space = get_max_space_name_only(objFiles);
            // The alignment width covers object, library and linker-script file names together, so
            // all "Linking:" rows line up.
            int max_lib_space = get_max_space_name_only(LibFiles);
            max_source_space = max_lib_space > max_source_space ? max_lib_space : max_source_space;
            int max_gld_space = Path.GetFileName(GldFile).Length;
            max_source_space = max_gld_space > max_source_space ? max_gld_space : max_source_space;
            foreach (string objFile in objFiles)
            {
                string space = get_space(Path.GetFileName(objFile), max_source_space);
                BrinenexPrint.PrintNormal("Linking: " + quote(Path.GetFileName(objFile)) + space + " --> " + quote(Path.GetFileName(OutputFile)));
                // These rows are printed with 100 ms pauses before the linker actually runs. They
                // list the inputs and do not report progress.
                Thread.Sleep(100);
            }
            foreach (string libFile in LibFiles)
            {
                string space = get_space(Path.GetFileName(libFile), max_source_space);
                BrinenexPrint.PrintNormal("Linking: " + quote(Path.GetFileName(libFile)) + space + " --> " + quote(Path.GetFileName(OutputFile)));
                Thread.Sleep(100);
            }
            BrinenexPrint.PrintNormal("Linking: " + quote(Path.GetFileName(GldFile)) + get_space(Path.GetFileName(GldFile), max_source_space) + " --> " + quote(Path.GetFileName(OutputFile)));

            // Generate the command-line argument
            commands = "-o " + quote(OutputFile) + " ";
            // Example result: `-o "OUT/elf.elf" "OUT/main.o" "lib.a" -mcpu=P -omf=elf ... -I"."
            // -Wl,,,--defsym=__MPLAB_buildD=1,,--script="x.gld",--heap=3096,--stack=16,...,-Map="OUT/map.map",--memorysummary,"OUT/mem.xml"`.
            // Everything after -Wl is one comma-separated argument, and --heap appears only when
            // HEAP_SIZE is set.
            foreach (string objFile in objFiles)
            {
                commands += (quote(objFile) + " ");
            }
            foreach (string libFile in LibFiles)
            {
                if (libFile != "")
                {
                    commands += (quote(libFile) + " ");
                }
            }
            commands += ("-mcpu=" + McuPartNo + " ");
            commands += "-omf=elf -DXPRJ_default=default -legacy-libc ";
            foreach (string include in IncludeDirs)
            {
                if (include != "")
                {
                    commands += ("-I" + quote(include) + " ");
                }
            }
            commands += "-Wl,,,--defsym=__MPLAB_buildD=1,,--script=";
            commands += quote(GldFile);
            if (HeapSize != "")
            {
                commands += (",--heap=" + HeapSize);
            }
            commands += ",--stack=16,--check-sections,--data-init,--pack-data,--handles,--isr,--no-gc-sections";
            commands += ",--fill-upper=0,--stackguard=16,--no-force-link,--smart-io,-Map=";
            commands += quote(OutputMapFile);
            commands += ",--memorysummary,";
            commands += quote(OutputMemFile);

            // Do linking, all *.o files in the OUT_DIR will be processed
            result = RunCommandLine(compilerFile, commands);
            // Only the text "undefined reference" in the output counts as a link failure. Other
            // text printed by the tool is neither shown nor used to decide the result, so a link
            // that writes no elf.elf is noticed only by the existence check in DoCreateHex.
            if (!String.IsNullOrEmpty(result) && result.Contains("undefined reference"))
            {
                BrinenexPrint.PrintError("Error: " + result);
                return false;
            }
            BrinenexPrint.PrintSuccess("Linking finished [" + stopwatch.ElapsedMilliseconds.ToString() + " mS]");

            return true;
        }

        //
        // Create the hex file from the ELF file OUT_DIR/elf.elf
        //
        private static bool DoCreateHex(string XC16Dir, string OutputDir, string OutputHexPath)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();

            // Find the input elf file "elf.elf" in the OUT_DIR
            string OutputFile = OutputDir + "/elf.elf";

            // Output the hex file as the settings in the config.cfg
            string HexFile = OutputHexPath != "" ? OutputHexPath : OutputDir + "/firmware.hex";

            // Check the .elf file
            if (!File.Exists(OutputFile))
            {
                // The hex destination is HEX_FILE, or OutputDir/firmware.hex when HEX_FILE is
                // empty. The input is always the elf.elf written by DoLink.
                BrinenexPrint.PrintError("Error: Couldn't find the ELF file " + quote(OutputFile));
                return false;
            }

            // Create the directory of the hex file if it does not exist
            try
            {
                // The folder of the destination hex file is created if it is missing, so HEX_FILE
                // may point outside OUT_DIR.
                string hexDir = Path.GetDirectoryName(HexFile);
                if (!Directory.Exists(hexDir))
                {
                    Directory.CreateDirectory(hexDir);
                }
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't create the hex file output directory " + quote(OutputHexPath) + "(" + ex.Message + ")");
                return false;
            }
            try
            {
                // An existing hex file at the destination is deleted first, because File.Move
                // throws when the target already exists.
                if (File.Exists(HexFile)) File.Delete(HexFile);
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't access/clean the output directory " + quote(OutputDir) + "(" + ex.Message + ")");
                return false;
            }

            // Check the Hex program of the XC16 compiler
            string bin2hexFile = XC16Dir + "/xc16-bin2hex.exe";
            // The converter is looked up in the configured folder first. Failing that, the bare
            // name is accepted only if running it prints its "convert an object file to Intel hex
            // format" usage text.
            if (!File.Exists(bin2hexFile))
            {
                bin2hexFile = "xc16-bin2hex.exe";
                string result = RunCommandLine(bin2hexFile, "").Trim();
                if (!result.Contains("convert an object file to Intel hex format"))
                {
                    BrinenexPrint.PrintError("Error: DoCreateHex(): Couldn't find the compiler " + quote(bin2hexFile));
                    return false;
                }
            }

            // Callback
            BrinenexPrint.PrintNormal("Converting: " + Path.GetFileName(OutputFile) + " --> " + Path.GetFileName(HexFile));

            // Generate the command-line argument
            string commands = "";
            // The command is `"OUT/elf.elf" -a -omf=elf`. The move below expects the tool to have
            // written OUT_DIR/elf.hex, named after the elf input.
            commands += (quote(OutputFile) + " ");
            commands += "-a -omf=elf";

            // Create the Hex file from the input elf file
            string result2 = RunCommandLine(bin2hexFile, commands);
            // Any text printed by the converter is shown as a warning and never fails the step.
            if (!String.IsNullOrEmpty(result2))
            {
                BrinenexPrint.PrintWarning("Warning: " + result2);
            }

            // Move/copy the output hex file to OutputHexPath that define in the config.cfg or updated by command-line input
            try
            {
                // The move happens only when elf.hex exists. The destination was already cleared
                // above, so the move can replace an earlier firmware file.
                string hexFile = OutputDir + "/" + Path.GetFileNameWithoutExtension(OutputFile) + ".hex";
                if (File.Exists(hexFile))
                {
                    File.Move(hexFile, HexFile);
                }
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Couldn't access/create the hex " + quote(HexFile) + "(" + ex.Message + ")");
                return false;
            }

            BrinenexPrint.PrintSuccess("The new firmware ", 0);
            BrinenexPrint.PrintWithColor(quote(Path.GetFileName(HexFile)), ConsoleColor.Yellow, 0);
            BrinenexPrint.PrintSuccess(" is created [" + stopwatch.ElapsedMilliseconds.ToString() + " mS]");
            BrinenexPrint.PrintNormal("(see in " + quote(Path.GetDirectoryName(HexFile)) + " directory)");
            return true;
        }

        //
        // Delete all temporal files and directories in the OUT_DIR
        //
        private static bool DoClean(string configFile)
        {
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("│    Deleting temporal object files   │");
            BrinenexPrint.PrintTitle("+-------------------------------------+");

            //
            // Check and open the config file
            //
            if (Path.GetExtension(configFile) == "")
            {
                // A name without an extension gets ".cfg". The messages below tell the user how to
                // give another file if it cannot be found.
                configFile += ".cfg";
            }
            if (!File.Exists(configFile))
            {
                BrinenexPrint.PrintError("Error: Couldn't access/open the configuration file " + quote(configFile));
                BrinenexPrint.PrintInfo("Please check the " + quote("config.cfg") + " is save in the working directory.");
                BrinenexPrint.PrintInfo("To clean with custom configuration file, use the option " + quote(@"-clean <CONFIG_FILE>") + ".");
                return false;
            }
            //
            // Clean the *.o files in the output/objects directory
            //
            try
            {
                // Get the OUT_DIR
                string outDir = GetConfigParam(configFile, "OUT_DIR")[0];
                // OUT_DIR is required here. A missing key gives "" and stops the clean before any
                // path is built.
                if (outDir == "")
                {
                    BrinenexPrint.PrintError("Error: The OUT_DIR is not defined in " + quote(configFile));
                    return false;
                }
                string deletedDir = outDir;

                int fileCount = 0;
                int dirCount = 0;

                // Check the absolute path
                if (!Path.IsPathRooted(outDir))
                {
                    // A relative OUT_DIR is joined to the current directory with '/'. For example,
                    // ./output/objects becomes <cwd>/./output/objects, which resolves to the same
                    // folder.
                    deletedDir = Directory.GetCurrentDirectory() + "/" + outDir;
                }

                // Delete all existing files and directories in the OUT_DIR directory
                DirectoryInfo di = new DirectoryInfo(deletedDir);
                // Only the contents are removed and the folder itself stays. Each file and each
                // subfolder, deleted recursively, is listed and counted.
                foreach (FileInfo file in di.EnumerateFiles())
                {
                    BrinenexPrint.PrintWarning("Deleting file --> " + quote(file.Name));
                    file.Delete();
                    fileCount++;
                }
                foreach (DirectoryInfo dir in di.EnumerateDirectories())
                {
                    BrinenexPrint.PrintWarning("Deleting dir  --> " + quote(dir.Name));
                    dir.Delete(true);
                    dirCount++;
                }

                // "files" or "directories" is used only for counts above one. Three files and no
                // folders print "Deleted 3 files, and 0 directory.".
                string fileMark = fileCount > 1 ? " files" : " file";
                string dirMark = dirCount > 1 ? " directories" : " directory";
                BrinenexPrint.PrintSuccess("Deleted " + fileCount.ToString() + fileMark + ", and " + dirCount.ToString() + dirMark + ".");
            }
            catch (Exception ex)
            {
                // Errors such as a missing OUT_DIR folder are printed here, and the method still
                // returns true.
                BrinenexPrint.PrintError(ex.Message);
            }

            return true;
        }

        //
        // Create the library file (*.a)
        //
        private static bool DoLibrary(string configFile)
        {
            // Library step: it compiles the configured sources, then archives the objects into the
            // path given by LIB_FILE. In a library configuration LIB_FILE is therefore the output,
            // while in a build configuration it is a link input.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();

            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("│    Processing configuration file    │");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            string McuPartNo = "";
            string OutputDir = "";
            string GldFile = "";
            string CompilerDir = ""; // The XC16 directory
            List<string> srcFiles = new List<string> { };
            List<string> IncludeDirs = new List<string> { };
            List<string> OutputLibFile = new List<string> { };

            //
            // Check and open the config file
            //
            if (Path.GetExtension(configFile) == "")
            {
                configFile += ".cfg";
            }
            if (!File.Exists(configFile))
            {
                BrinenexPrint.PrintError("Error: Couldn't access/open the config file " + quote(configFile));
                return false;
            }

            //
            // Get the firmware source file paths
            //
            srcFiles = GetConfigParam(configFile, "SRC_FILE");

            //
            // Get the linker script file path
            //
            GldFile = GetConfigParam(configFile, "LNK_FILE")[0];

            //
            // Get the library files
            //
            OutputLibFile = GetConfigParam(configFile, "LIB_FILE");

            //
            // Get the directory contains obj files
            //
            OutputDir = GetConfigParam(configFile, "OUT_DIR")[0];

            //
            // Get the part number of the target microcontroller, e.g., pic24f16ks202
            //
            McuPartNo = GetConfigParam(configFile, "MCU_PART")[0];

            //
            // Get directory of the compiler, C:\Program Files\Microchip\xc16\v1.26\bin
            //
            CompilerDir = GetConfigParam(configFile, "XC16_DIR")[0];
            // The same default compiler folder as in the build. The archiver lookup below also
            // uses this folder, but only after the PATH has been tried.
            if (String.IsNullOrEmpty(CompilerDir))
            {
                CompilerDir = GetDefaultXC16Dir();
            }

            //
            // Get include directory, C:\...\ecc-pic24-lib
            //
            IncludeDirs = GetConfigParam(configFile, "INC_DIR");

            //
            // Report summary
            //
            BrinenexPrint.PrintNormal("McuPartNo    -->  " + quote(McuPartNo));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("GldFile      -->  " + quote(GldFile));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("OutputDir    -->  " + quote(OutputDir));
            Thread.Sleep(50);
            BrinenexPrint.PrintNormal("XC16Dir      -->  " + quote(CompilerDir));
            Thread.Sleep(50);
            // Generate a list C source files for generateting obj files
            BrinenexPrint.PrintNormal("SourceFile   -->  ", 0);
            int max_space = get_max_space(srcFiles);
            int count = 0;
            foreach (string file in srcFiles)
            {
                count++;
                // Unlike DoCompileOnly_, source rows here are padded by get_space. The width comes
                // from file names, and the padding is measured against full path lengths.
                string space = get_space(file, max_space);
                BrinenexPrint.PrintNormal(quote(file) + (count < srcFiles.Count ? " " : "") + space, 0);
                if (count < srcFiles.Count)
                {
                    BrinenexPrint.PrintNormal("\r\n             -->  ", 0);
                }
            }
            BrinenexPrint.PrintNormal("");
            max_space = get_max_space(IncludeDirs);
            count = 0;
            BrinenexPrint.PrintNormal("IncludeDirs  -->  ", 0);
            foreach (string info in IncludeDirs)
            {
                count++;
                string space = get_space(info, max_space);
                BrinenexPrint.PrintNormal(quote(info) + (count < IncludeDirs.Count ? " " : "  ") + space, 0);
                if (count < IncludeDirs.Count)
                {
                    BrinenexPrint.PrintNormal("\r\n             -->  ", 0);
                }
            }
            BrinenexPrint.PrintNormal("");

            //
            // Configuration file parsing is done.
            //
            BrinenexPrint.PrintSuccess("Reading configuration file finished [" + stopwatch.ElapsedMilliseconds.ToString() + " mS]");

            //
            // Check the output lib file
            //
            if (OutputLibFile.Count > 1)
            {
                // Exactly one output library is allowed. A missing LIB_FILE gives a single ""
                // entry, so its count is 1 and it passes these checks.
                BrinenexPrint.PrintError("Error: " + OutputLibFile.Count.ToString() + " output library files are defined, allowed only one file");
                return false;
            }
            if (OutputLibFile.Count <= 0)
            {
                BrinenexPrint.PrintError("Error: The output library file is not defined");
                return false;
            }
            try
            {
                // The folder of the library file is created when missing, so the archiver can
                // write to a fresh dist path.
                string outputLibFolder = Path.GetDirectoryName(OutputLibFile[0]);
                if (!Directory.Exists(outputLibFolder))
                {
                    Directory.CreateDirectory(outputLibFolder);
                }
            }
            catch (Exception ef)
            {
                BrinenexPrint.PrintError("Error: " + ef.Message);
                return false;
            }

            //
            // Generate a list C source files for generateting obj files
            //
            List<string> objFiles = new List<string> { };

            //
            // Generating a list of obj files for linking, generated from the list of c files
            //
            foreach (string file in srcFiles)
            {
                objFiles.Add(OutputDir + "/" + Path.GetFileNameWithoutExtension(file) + ".o");
            }

            //
            // Compile each source code file
            //
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("│       Compiling source file(s)      │");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            // DoCompile empties OUT_DIR first, so the archive receives only the objects from this
            // compile.
            if (!DoCompile(CompilerDir, srcFiles, McuPartNo, OutputDir, IncludeDirs))
            {
                return false;
            }

            //
            // Build the library
            //
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("│        Creating library file        │");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            string result = "";

            //
            // Check the library building program
            //
            string arCompilerFile = "xc16-ar.exe";
            // The order is the reverse of the compiler lookup: the bare name on the PATH is tried
            // first and accepted if its output contains "Usage: ". Only when that fails is
            // CompilerDir/xc16-ar.exe checked.
            result = RunCommandLine(arCompilerFile, "").Trim();
            if (!result.Contains("Usage: "))
            {
                string compilerFile = CompilerDir + "/" + arCompilerFile;
                if (!File.Exists(compilerFile))
                {
                    BrinenexPrint.PrintError("Error: Couldn't find the xc16-ar.exe " + quote(arCompilerFile));
                    return false;
                }
                arCompilerFile = compilerFile;
            }

            //
            // Generate the library
            //
            stopwatch.Restart();
            string commands = "";
            // Example: `-omf=elf -r libs/x.a "OUT/a.o" "OUT/b.o"`. Only the objects are quoted, so
            // the library path must contain no spaces to stay a single argument.
            commands += "-omf=elf -r " + OutputLibFile[0] + " ";
            foreach (string objFile in objFiles)
            {
                commands += (quote(objFile) + " ");
            }
            result = RunCommandLine(arCompilerFile, commands);
            // Any output from the archiver counts as failure. The "Building:" rows are printed
            // only after a silent run.
            if (result != "")
            {
                BrinenexPrint.PrintError("Error: " + result);
                return false;
            }
            else
            {
                // The width is the longest object file name plus 17. It is compared against full
                // object paths by get_space.
                int max_space2 = get_max_space(objFiles) + 7;
                max_space2 += 10;
                foreach (string file in objFiles)
                {
                    string space = get_space(file, max_space2);
                    BrinenexPrint.PrintNormal("Building: " + quote(file) + space + " --> " + OutputLibFile[0]);
                    Thread.Sleep(50);
                }
            }

            BrinenexPrint.PrintSuccess("Building library ", 0);
            BrinenexPrint.PrintWarning(quote(Path.GetFileName(OutputLibFile[0])), 0);
            BrinenexPrint.PrintSuccess(" finished [" + stopwatch.ElapsedMilliseconds.ToString() + " mS]");
            BrinenexPrint.PrintNormal("(see in the " + quote(Path.GetDirectoryName(OutputLibFile[0])) + " directory)");
            return true;
        }

        //
        // Flash the hex to the MCU using the bootloader.
        //
        private static bool DoFlash(string hexPath, string configFile)
        {
            //
            // Process the config file, if it has been provided
            //
            if (configFile != "")
            {
                // When a configuration file is given, its HEX_FILE replaces hexPath. The -hex
                // value is therefore used only when configFile is "".
                if (Path.GetExtension(configFile) == "")
                {
                    configFile += ".cfg";
                }
                if (!File.Exists(configFile))
                {
                    BrinenexPrint.PrintError("Error: Couldn't access/open the config file " + quote(configFile));
                    return false;
                }
                // Take the hex file path in the config file, HEX_FILE
                hexPath = GetConfigParam(configFile, "HEX_FILE")[0];
            }

            //
            // Use the provided hex file path, if the config file is not provided
            // 1) Normalize the given name
            // 2) Check the hex file name
            //
            if (hexPath != "")
            {
                // The path is trimmed and lower-cased, and ".hex" is added if that text appears
                // nowhere in it. For example, "Out/FW" becomes "out/fw.hex", while "a.hexdata" is
                // left as it is.
                hexPath = hexPath.Trim().ToLower();
                if (!hexPath.Contains(".hex"))
                {
                    hexPath += ".hex";
                }
                if (!File.Exists(hexPath))
                {
                    BrinenexPrint.PrintError("Error: The hex file " + quote(hexPath) + " not exists");
                    return false;
                }
            }
            else
            {
                BrinenexPrint.PrintError("Error: No hex file is specified");
                return false;
            }

            //
            // Flash the given hex file
            //
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|     Programming firmware to MCU     |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            // Initialization must succeed before the bootloader handlers are attached and the
            // board is looked for.
            if (!SysUtils.SystemInitialize())
            {
                BrinenexPrint.PrintError("Error: System initialization failed!");
                return false;
            }

            //
            // Setup the call-back events for BrinenexBootloader class
            //
            try
            {
                // The handlers are added to static events on each call. Main calls DoFlash at most
                // once per run, so each message is printed once. The flashing handler rewrites the
                // same line with a carriage return to show the percentage.
                BrinenexBootloader.OnProgress += (ss, ee) => { BrinenexPrint.PrintNormal(ee); };
                BrinenexBootloader.OnError += (ss, ee) => { BrinenexPrint.PrintError("Error: " + ee); };
                BrinenexBootloader.OnFlashing += (ss, ee) => { BrinenexPrint.PrintNormal("\rProgramming flash memory: ", 0); BrinenexPrint.PrintWarning(ee.Message + " %\r\n", 0); };
                BrinenexBootloader.OnCompleted += (ss, ee) => { BrinenexPrint.PrintSuccess("Firmware has been updated [OK, " + ee + "]"); BrinenexPrint.PrintSuccess("The mocrocontroller is now running..."); };
                BoardUtils.OnProgressHandler += (ss, ee) => { BrinenexPrint.PrintNormal(ee.Message, 0); };
                BoardUtils.OnErrorHandler += (ss, ee) => { BrinenexPrint.PrintError(ee.Message, 0); };

                //
                // Detect the MCU board
                //
                string com = BoardUtils.DetectBoard();
                // The port name used for flashing is whatever DetectBoard returns. A null or empty
                // result stops before the bootloader is started.
                if (string.IsNullOrEmpty(com))
                {
                    BrinenexPrint.PrintError("Error: Couldn't detect the MCU board!");
                    return false;
                }
                //
                // Flash the firmware to the board
                //
                BrinenexBootloader.Start(com, hexPath);
            }
            catch (Exception ex)
            {
                // Any exception thrown while detecting the board or during
                // BrinenexBootloader.Start is reported here, and false stops Main's later steps.
                BrinenexPrint.PrintError("Error: Flash programming failed (" + ex.Message + ")\r\n");
                return false;
            }

            return true;
        }

        //
        // Restart the board
        //
        private static bool DoRestart()
        {
            if (!SysUtils.SystemInitialize())
            {
                BrinenexPrint.PrintError("Error: System initialization failed!");
                return false;
            }

            //
            // Detect the board, which restarts it
            //
            if (BoardUtils.DetectBoard() != null)
            {
                // A non-null DetectBoard result counts as a successful restart. A failure is only
                // printed, and after initialization the method returns true either way, so Main
                // continues to its later steps.
                BrinenexPrint.PrintSuccess("MCU is restarted [OK]\r\n");
            }
            else
            {
                BrinenexPrint.PrintError("Error: Restarting MCU is failed\r\n");
            }

            return true;
        }

        //
        // Return the double quoted mesasge
        //
        private static string quote(string msg)
        {
            // Wraps the text in double quotes without escaping. Values read through GetConfigParam
            // never contain '"', because that method strips quotes from every line.
            return "\"" + msg + "\"";
        }

        //
        // Return the space with leninght=max_space-v.leninght;
        //
        private static string get_space(string v, int max_space)
        {
            // Returns max_space minus the length of v as spaces, or "" when v is as long or
            // longer. For v "main.c" (6) and max_space 10, four spaces are returned.
            int pad = v.Length;
            string space = "";
            while (pad < max_space)
            {
                space += " ";
                pad++;
            }
            return space;
        }

        //
        // Get maximum length of the file names
        //
        private static int get_max_space(List<string> srcFiles)
        {
            // Measures only the file-name part of each path. ["./main.c", "../lib/brinenex.c"]
            // gives max(6, 10) = 10, and an empty list gives 0.
            int max_space = 0;
            foreach (string file in srcFiles)
            {
                string pp = Path.GetFileName(file);
                max_space = pp.Length > max_space ? pp.Length : max_space;
            }
            return max_space;
        }

        /// <summary>
        /// Same computation as get_max_space, based on Path.GetFileName of each entry. It is used
        /// where rows show bare file names.
        /// </summary>
        private static int get_max_space_name_only(List<string> srcFiles)
        {
            int max_space = 0;
            foreach (string file in srcFiles)
            {
                string pp = Path.GetFileName(file);
                max_space = pp.Length > max_space ? pp.Length : max_space;
            }
            return max_space;
        }

        //
        // Invokes the .com file by path, cmd, and command-line argumant, args
        // Usage:
        //        string path = @"C:\Path\To\command.exe"; // path to command
        //        string args = "-s \"C:\\Path\\To\\File\""; // arg to command
        //        string result = RunCommandLine(path, args);  // invoke
        //
        private static string RunCommandLine(string cmd, string arg)
        {
            StreamReader sr = null;
            ProcessStartInfo psi = null;
            string out_err = "";
            string out_std = "";
            string result = "";

            try
            {
                // No shell is used, so cmd must be an executable file name or path, and a bare
                // name is resolved from the PATH. The window is hidden and both output streams are
                // captured.
                psi = new ProcessStartInfo();
                psi.FileName = cmd;
                psi.Arguments = arg;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                Process proc = Process.Start(psi);

                // The error stream is read to its end first, then the standard output. The result
                // puts error text before normal output, so callers' Contains checks search both.
                sr = proc.StandardError;
                out_err = sr.ReadToEnd();
                sr.Dispose();
                sr = null;

                sr = proc.StandardOutput;
                out_std = sr.ReadToEnd();
                sr.Dispose();

                result += out_err;
                result += out_std;

                proc.Dispose();

                return result;
            }
            catch (Exception ex)
            {
                // A start failure is printed, and "" is returned. The tool probes in the compile,
                // link, hex and library steps treat that as "not found".
                BrinenexPrint.PrintError("Error RunCommandLine() : The " + quote(cmd) + " cannot be executed (" + ex.Message + ")\r\n");
            }

            return "";
        }

        //
        // Run the console terminal
        //
        private static bool RunTerminal(string configFile)
        {
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            BrinenexPrint.PrintTitle("|    Starting the Console/Terminal    |");
            BrinenexPrint.PrintTitle("+-------------------------------------+");
            string com = null;
            // 115200 is used whenever COM_BAUD is missing or cannot be parsed, or when the
            // configuration file is absent.
            int baudrate = 115200;

            //
            // Get the config file
            //
            if (Path.GetExtension(configFile) == "")
            {
                configFile += ".cfg";
            }

            // Without a readable configuration file, both settings fall back: the port to the last
            // one saved, the baud rate to 115200.
            if (File.Exists(configFile))
            {
                //
                // Get the serial port name
                //
                try
                {
                    // A missing COM_NAME returns "" rather than throwing, so that case is handled
                    // by the saved-port fallback below, not by this catch.
                    com = GetConfigParam(configFile, "COM_NAME")[0];
                }
                catch (Exception)
                {
                    BrinenexPrint.PrintWarning("Warning: Cannot find or parse the COM_NAME in the configuration file " + quote(Path.GetFileName(configFile)));
                    BrinenexPrint.PrintInfo("Info: The last used communication port used in -flash will be used");
                    com = null;
                }

                //
                // Get the serial port's baudrate
                //
                try
                {
                    // A missing key gives "", and Convert.ToInt32("") throws FormatException, so
                    // the catch sets 115200. "COM_BAUD = 9600" gives 9600.
                    baudrate = Convert.ToInt32(GetConfigParam(configFile, "COM_BAUD")[0]);
                }
                catch (Exception)
                {
                    BrinenexPrint.PrintWarning("Warning: Cannot find or parse the COM_BAUD in the configuration file " + quote(Path.GetFileName(configFile)));
                    BrinenexPrint.PrintInfo("Info: The default baodrate of the BRINENEX-OS, 115200, will be used");
                    baudrate = 115200;
                }
            }
            else
            {
                BrinenexPrint.PrintWarning("Warning: Cannot find the provided configuration file " + quote(Path.GetFileName(configFile)));
                BrinenexPrint.PrintInfo("Info: The last used communication port used in -flash will be used");
                BrinenexPrint.PrintInfo("Info: The default baodrate of the BRINENEX-OS, 115200, will be used");
                com = null;
                baudrate = 115200;
            }

            //
            // Take the last used port name from the communication xml file
            //
            if (String.IsNullOrEmpty(com))
            {
                // The port name saved in the communication XML file is tried next. A null result
                // from loading simply leaves com empty.
                Communication x = XmlSaveLoad.LoadXml<Communication>(SysUtils.GetCommunicationXmlFile());
                if (x != null)
                {
                    com = x.PortName;
                }
                if (String.IsNullOrEmpty(com))
                {
                    BrinenexPrint.PrintWarning("Warning: The last used port is not detected!");
                    BrinenexPrint.PrintWarning("Warning: Starting the auto-scan, the MCU will be restarted");
                    // As a last resort the board is searched for, which may restart it, as the
                    // warning above says. An empty result ends the terminal with false.
                    com = BoardUtils.DetectBoard();
                }
                if (String.IsNullOrEmpty(com))
                {
                    BrinenexPrint.PrintError("Error: No MCU board is detected!");
                    BrinenexPrint.PrintInfo("Info: Please check the MCU board and communication port, and try again");
                    return false;
                }
            }
            BrinenexPrint.PrintNormal("CommPort: --> " + com);
            Thread.Sleep(20);
            BrinenexPrint.PrintNormal("Baudrate: --> " + baudrate.ToString());
            Thread.Sleep(20);

            bool run = true;

            //
            // Open the serial port
            //
            SerialPort port = new SerialPort(com, baudrate, Parity.None, 8, StopBits.One);
            try
            {
                // The port is opened as 8 data bits, no parity and one stop bit. Input already
                // waiting is discarded so old bytes are not shown.
                port.Open();
                port.DiscardInBuffer();
                BrinenexPrint.PrintSuccess("Terminal is connected to MCU @ " + com + "-" + baudrate.ToString());
                BrinenexPrint.PrintInfo("To terminate this window, press CTRL+C");
                BrinenexPrint.PrintInfo("To send data to MCU, press any KEY and then hit ENTER");
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Cannot open/access the " + quote(com) + " (" + ex.Message + ")");
                BrinenexPrint.PrintInfo("Info:   Please check the COM_NAME in the configuration file, e.g., config.cfg");
                run = false;
                // An open failure ends the method before any handlers are attached or the loop
                // starts.
                return false;
            }

            //
            // Setup the serial port call-back events
            //
            port.ErrorReceived += (ss, ee) =>
            {
                // A serial error clears run. The loop notices this only after the current
                // Console.Read call returns.
                run = false;
                return;
            };
            port.PinChanged += (ss, ee) => BrinenexPrint.PrintInfo("\r\nInfo: Port is Changed! (" + ee.EventType + ")");
            port.Disposed += (ss, ee) => BrinenexPrint.PrintInfo("\r\nInfo: Port is Disposed!");
            // Received text is printed as it arrives, on the thread that raises DataReceived,
            // while the main thread waits for keyboard input.
            port.DataReceived += (ss, ee) =>
            {
                BrinenexPrint.PrintUartData(port.ReadExisting(), 0);
            };

            //
            // Setup the console call-back events
            //
            Console.CancelKeyPress += (p, s) =>
            {
                // Ctrl+C clears run and prints a notice. The handler does not set Cancel, so the
                // runtime still ends the process when it returns.
                run = false;
                BrinenexPrint.PrintWarning("\r\nConsole is terminated!");
            };

            //
            // Clean the port buffer
            //
            port.DiscardInBuffer();

            while (run)
            {
                //
                // Read the console key pressed
                //
                try
                {
                    // With line-buffered console input, Console.Read returns typed characters only
                    // after Enter, one per call, including the line-ending characters. Each one is
                    // written to the port as a single character.
                    int key = Console.Read();
                    // -1 means the input stream has ended, for example with redirected input, and
                    // it ends the loop.
                    if (key == -1)
                    {
                        // No more input
                        break;
                    }
                    char[] cc = { (char)key };
                    port.Write(cc, 0, 1);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    run = false;
                }
            }

            //
            // Close the port
            //
            try
            {
                // The port is closed after the loop. The method returns false on every path, and
                // Main does not check the result.
                port.DiscardInBuffer();
                port.Close();
                port = null;
            }
            catch (Exception ex)
            {
                BrinenexPrint.PrintError("Error: Cannot close the port " + quote(com) + " " + ex.Message + ")");
            }

            return false;
        }

        /// <summary>
        /// Right-aligns the number in a field of the given width. 512 with width 7 gives "    512",
        /// and numbers longer than the width are kept whole.
        /// </summary>
        private static string get_padding_string(int number, int length = 7)
        {
            string stringNumber = number.ToString();
            int stringLength = stringNumber.Length;
            string padding = "";
            for (int i = stringLength; i < length; i++)
            {
                padding += " ";
            }
            return padding + stringNumber;
        }
        //
        // Print Memory Information
        //
        private static void PrintMemoryInformation(string config_file)
        {
            try
            {
                //
                // Open the configuration file
                //
                string cfgFile = config_file;
                // When the given path does not exist, including the "" left by -memory used alone,
                // config.cfg in the current directory is used instead.
                if (!File.Exists(cfgFile))
                {
                    cfgFile = Path.Combine(Environment.CurrentDirectory, "config.cfg");
                }
                //
                // The memory summary XML file generated by the linker
                string xmlFile = GetConfigParam(cfgFile, "OUT_DIR")[0] + "/mem.xml";

                //
                // Read the XML file for the memory usage information
                //
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTD processing is turned off and no resolver is set, so parsing mem.xml reads
                // only the file itself.
                settings.DtdProcessing = DtdProcessing.Ignore; // No DTD and no external entities are processed
                settings.XmlResolver = null;
                XmlReader reader = XmlReader.Create(xmlFile, settings);
                reader.MoveToContent();

                // Parse the file and display each of the nodes.
                string XmlString = "";
                // Element names and text values are joined with spaces in document order. Only the
                // text values can become numbers below, because XML element names cannot be made
                // only of digits.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            XmlString += reader.Name + " ";
                            break;

                        case XmlNodeType.Text:
                            XmlString += (reader.Value + " ");
                            break;
                    }
                }
                string[] MemValues = XmlString.Split(' ');
                List<int> MemValuesList = new List<int>();
                for (int n = 0; n < MemValues.Length; n++)
                {
                    // Only tokens made entirely of digits are kept. Hexadecimal or decimal-point
                    // values are skipped, so the list holds plain integers in file order.
                    if (Regex.IsMatch(MemValues[n], @"^\d+$"))
                    {
                        MemValuesList.Add(Convert.ToInt32(MemValues[n]));
                    }
                }

                // The first three numbers are read as RAM length, used and free, and the next
                // three as ROM. The percentage is used divided by length, times 100; for a length
                // of 8192 and 2048 used, it shows 25.00.
                double RamPercentages = (double)MemValuesList[1] / MemValuesList[0] * 100.0;
                double RomPercentages = (double)MemValuesList[4] / MemValuesList[3] * 100.0;

                //
                // Display the information
                //
                BrinenexPrint.PrintTitle("+-------------------------------------+");
                BrinenexPrint.PrintTitle("|    Processing Memory Information    |");
                BrinenexPrint.PrintTitle("+-------------------------------------+");
                BrinenexPrint.PrintTitle("     Length   Used   Feee");
                int i = 0;
                BrinenexPrint.PrintSuccess("RAM:", 0);
                // i moves through indexes 0 to 5 in the same order the percentages assume: RAM
                // length, used and free, then ROM length, used and free.
                BrinenexPrint.PrintInfo(get_padding_string(MemValuesList[i++], 7), 0);
                BrinenexPrint.PrintInfo(get_padding_string(MemValuesList[i++], 7), 0);
                BrinenexPrint.PrintInfo(get_padding_string(MemValuesList[i++], 7), 0);
                BrinenexPrint.PrintSuccess("  (" + RamPercentages.ToString("0.00") + "% used)");

                BrinenexPrint.PrintSuccess("ROM:", 0);
                BrinenexPrint.PrintInfo(get_padding_string(MemValuesList[i++], 7), 0);
                BrinenexPrint.PrintInfo(get_padding_string(MemValuesList[i++], 7), 0);
                BrinenexPrint.PrintInfo(get_padding_string(MemValuesList[i++], 7), 0);
                BrinenexPrint.PrintSuccess("  (" + RomPercentages.ToString("0.00") + "% used)");

            }
            catch
            {
                // Any failure ends in this single message, such as a missing mem.xml or fewer than
                // six numbers, which throws on indexing.
                BrinenexPrint.PrintError("Connot parse memory information!");
            }
        }
    }
}
