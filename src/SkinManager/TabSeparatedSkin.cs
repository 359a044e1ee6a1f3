/*
 * Holds one skin's display name, file name, version and device IDs, and builds one from a
 * tab-separated line of the skin list.
 */
using System;

namespace SkinManager {
    public class Skin {
        private string name;
        private string fileName;
        private int version;
        private string[] deviceIDs;

        public Skin(string name, int version, string[] ids, string file) {
            this.name = name;
            this.version = version;
            deviceIDs = ids;
            fileName = file;
        }
        /// <summary>
        /// Writable because SkinManager adds prefixes and markers to the name after parsing.
        /// </summary>
        public string Name {
            get {
                return name; 
            }
            set {
                name = value;
            }
        }
        public string FileName {
            get {
                return fileName;
            }
        }
        public int Version {
            get {
                return version;
            }
        }
        public string[] DeviceIDs {
            get {
                return deviceIDs;
            }
        }
        /// <summary>
        /// Fields are file, comma-separated IDs, version and name, separated by tabs:
        /// "a.skin\tAB12,CD34\t2\tBlue" gives file "a.skin", IDs {"AB12","CD34"}, version 2 and
        /// name "Blue". Fewer than three tabs makes a Substring call throw.
        /// </summary>
        public static Skin Parse(string desc) {
            int idpos = desc.IndexOf('\t');
            string file = desc.Substring(0, idpos);
            int i = 0;
            string id = desc.Substring(idpos + 1);
            string name, ver;


            i = id.IndexOf('\t');
            string ids = id.Substring(0, i);

            id = id.Substring(i + 1);

            i = id.IndexOf('\t');
            // Everything after the third tab becomes the name, including any further tabs.
            name = id.Substring(i + 1);
            ver = id.Substring(0, i);

            return new Skin(name, Convert.ToInt32(ver, 10), ids.Split(','), file);
        }
    }
}
