/*
 * Stand-in for the Windows shell object "WScript.Shell", which Mono cannot create because it has no
 * COM. Off Windows it is compiled into the installer, where Microsoft.VisualBasic's CreateObject finds
 * it by its ProgId. Save writes a Shell Link (.lnk) file holding the description, target, working
 * directory and icon that the installer set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Stubs {
    [ProgId("WScript.Shell")]
    public sealed class WshShell {
        public WshShortcut CreateShortcut(string path) {
            return new WshShortcut { FullName = path };
        }
    }

    public sealed class WshShortcut {
        public string FullName, TargetPath = "", WorkingDirectory = "", Description = "", IconLocation = "";

        public void Save() {
            int comma = IconLocation.LastIndexOf(',');
            string icon = comma < 0 ? IconLocation : IconLocation.Substring(0, comma);
            int index = comma < 0 ? 0 : int.Parse(IconLocation.Substring(comma + 1));
            using (BinaryWriter w = new BinaryWriter(File.Create(FullName))) {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x04 | 0x08 | 0x10 | 0x40 | 0x80); // name, relative path, working dir, icon, Unicode
                w.Write(new byte[32]); // attributes, three file times, file size
                w.Write(index);
                w.Write(1); // shown normally
                w.Write(new byte[12]); // hot key and reserved fields
                foreach (string s in new[] { Description, TargetPath, WorkingDirectory, icon }) {
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0); // no extra data blocks
            }
        }
    }
}
