/*
 * Holds a skin entry and parses one from a "name = [version,] device IDs..., file" line, splitting
 * on the first '=' and on commas.
 */
using System;

namespace SkinManager {
	public class Skin {

        private string name;
        /// <summary>
        /// human readable name of the Skin
        /// </summary>
        public string Name {
            get { return name; }
            set { name = value; }
        }

        private int version;

        public int Version{
            get{ return version; }
        }

        private string filename;

        public string FileName {
            get { return filename; }
        }
        private string[] deviceIDs;

        public string [] DeviceIDs{
            get{ return deviceIDs; }
        }

        public Skin(string name, int version, string[] deviceIDs, string filename){
            this.name = name;
            this.version = version;
            this.filename = filename;
            this.deviceIDs = deviceIDs;
        }

        public static Skin Parse(string line) {
            Skin skin = null;
            
            // A line without '=' yields null.
            int nameEnd = line.IndexOf('=');
            if (nameEnd > -1) {
                string name = line.Substring(0, nameEnd).Trim();
                string[] toks = line.Substring(nameEnd + 1).Split(',');
                for (int i = 0; i < toks.Length; i++) {
                    toks[i] = toks[i].Trim();
                }

                int tokOffset = 0;
                int tokLen = toks.Length - 1;
                // The last token is the file name even when it is the only one; the ID list is
                // then empty.
                string path = toks[tokLen];

                int version = 1;
                // The first token is tried as a version only if it is shorter than 4 characters
                // and not the last token. If it fails to convert, it stays an ID and the version
                // remains 1. For example, "2, A, B, f" gives version 2 and IDs A, B.
                if (toks[tokOffset].Length < 4 && tokLen > 0) {
                    try {
                        version = Convert.ToInt32(toks[0], 10);
                        tokOffset++;
                        tokLen--;
                    } catch (Exception) {
                    }
                }


                string[] ids = new string[tokLen];
                Array.Copy(toks, tokOffset, ids, 0, tokLen);
                skin = new Skin(name, version, ids, path);
            }
            return skin;
        }
		
	}
}
