/*
 * Builds an identifier string from a new random GUID and the local time, and keeps the latest one
 * in a static field.
 */
using System;
using System.Management;

namespace seltetra {
    public class UUIDGen {
        private static string UUID;
        private ConsoleLogger Logger;

        public UUIDGen(ConsoleLogger cLogger) {
            Logger = cLogger;
        }

        public static string CreateUUID() {

            string uuid = string.Empty;
            Guid g = Guid.NewGuid();
            DateTime localdatetime = DateTime.Now;
            string dateformat = "yyyyMMdd-HHmmss";
            string datetime = localdatetime.ToString(dateformat);
            uuid = g.ToString();
            // Result is the 36-character GUID, a hyphen, then yyyyMMdd-HHmmss local time.
            uuid = uuid + "-" + datetime;
            UUID = uuid;
            return uuid;
        }
    }

}
