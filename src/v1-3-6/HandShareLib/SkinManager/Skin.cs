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
        public static Skin Parse(string desc) {
            int idpos = desc.IndexOf('\t');
            string file = desc.Substring(0, idpos);
            int i = 0;
            string id = desc.Substring(idpos + 1);
            string name, ver;


            do {
                i = id.IndexOf('\t');
            } while (i >= 0 && desc[idpos-1] == 'e');

            id = id.Substring(i + 1);

            i = id.IndexOf('\t');
            name = id.Substring(i + 1);
            ver = id.Substring(0, i);

            id = id.Substring(0, i);

            i = 0;
            while (desc[idpos-i-1] == 'e') {
                i++;
            }
            return new Skin(name, i, id.Split(','), file);
        }
    }
}
