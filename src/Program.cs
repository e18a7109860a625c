/*
 * Parses the command line into a command, an optional UUID and a debug level, then drives the WMI
 * and file helpers through one shared logger. tag first looks for an existing tag and only then
 * mints one, writing the result to both stores. modify and delete change both stores and then read
 * them back, as show does. The two resulting values are printed, and the exit code says whether
 * they match what the command asked for.
 */
using System;
using System.Collections.Generic;

namespace seltetra
{
    public class Program
    {
        private const string Usage = "Usage: seltetra.exe [tag [UUID] | show | modify UUID | delete] [-debug N]";

        /// <summary>
        /// Runs one command, then prints what WMI and the file hold; returns 0 when both stores
        /// end as the command asked, else 1.
        /// </summary>
        public static int Main(string[] args)
        {
            int debugLevel = 0;
            List<string> words = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // -debug takes the next argument as its level and can stand anywhere, so "show
                // -debug 4" and "-debug 4 show" leave the same words.
                if (args[i] != "-debug")
                {
                    words.Add(args[i]);
                }
                else if (++i >= args.Length || !int.TryParse(args[i], out debugLevel))
                {
                    Console.WriteLine(Usage);
                    return 1;
                }
            }
            string command = words.Count > 0 ? words[0] : "tag";
            string uuid = words.Count > 1 ? words[1] : null;
            // tag takes an optional UUID, modify exactly one, and show and delete none; with no
            // words at all the command is tag.
            bool valid = command == "tag" ? words.Count <= 2
                : command == "modify" ? words.Count == 2
                : (command == "show" || command == "delete") && words.Count == 1;
            if (!valid)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            ConsoleLogger logger = new ConsoleLogger();
            logger.DebugLevel = debugLevel;
            WmiHelper wmiHelper = new WmiHelper(logger);
            FileHelper fileHelper = new FileHelper(logger);
            // These start empty so that "WMI: " and "File: " print with nothing after them when a
            // store is not read.
            string wmiValue = string.Empty;
            string fileValue = string.Empty;
            if (command == "tag")
            {
                // The tag WMI holds comes first, then the file's, then a new one.
                if (string.IsNullOrEmpty(uuid) && !wmiHelper.CheckGetDravovikAssetObject(out uuid) && fileHelper.CheckFileExists())
                    fileHelper.ReadXMLTag(out uuid);
                if (string.IsNullOrEmpty(uuid))
                    uuid = UUIDGen.CreateUUID();
                // For tag the values these calls return are printed and compared, with no second
                // read of the stores.
                wmiValue = wmiHelper.TagDeviceWmi(uuid);
                fileValue = fileHelper.TagDeviceFile(uuid);
            }
            else
            {
                if (command == "modify")
                {
                    wmiHelper.ModifyWMI(uuid);
                    fileHelper.setXMLUUIDValue(uuid);
                }
                else if (command == "delete")
                {
                    wmiHelper.deleteWMI();
                    fileHelper.Delete(null);
                }
                // show also reaches this read-back, so after modify or delete the printed values
                // are what the stores hold afterwards.
                wmiHelper.CheckGetDravovikAssetObjectSingle(out wmiValue);
                // The file is read only when it exists; otherwise fileValue stays empty.
                if (fileHelper.CheckFileExists())
                    fileHelper.ReadXMLTag(out fileValue);
            }
            Console.WriteLine("WMI: " + wmiValue);
            Console.WriteLine("File: " + fileValue);

            bool done;
            // show succeeds when both stores hold something, and delete when both are empty; tag
            // and modify succeed when both equal uuid, so WMI returning x and the file y exits 1.
            if (command == "show")
                done = !string.IsNullOrEmpty(wmiValue) && !string.IsNullOrEmpty(fileValue);
            else if (command == "delete")
                done = string.IsNullOrEmpty(wmiValue) && string.IsNullOrEmpty(fileValue);
            else
                done = wmiValue == uuid && fileValue == uuid;
            return done ? 0 : 1;
        }
    }
}
