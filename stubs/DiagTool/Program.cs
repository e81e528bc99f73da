// Stand-in for the device and its diagnostic tools c4_diag.exe and send_diag_command.exe.
// Called as: --verbose -p <port> -c <command> [arguments]. Each emulated device is a folder named
// after the port's file name under C4_DEVICE_DIR:
//   pkgid.txt       the firmware version in hex, as in an update package
//   variant         the device variant (absent: the nv item does not exist)
//   nv.xml          the settings (nv items); nv_default.xml the defaults of the last update
//   oprt_mode       the operating mode set by set_oprt_mode, cleared by a reset
//   fs/             the device's file system; firmware/ the files written by swupdate
using System;
using System.IO;
using System.Linq;
using System.Xml;

static class DiagTool
{
    static string deviceDir;

    static int Main(string[] args)
    {
        int port = Array.IndexOf(args, "-p");
        int command = Array.IndexOf(args, "-c");
        if (port < 0 || command < 0 || port + 1 >= args.Length || command + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: --verbose -p <port> -c <command> [arguments]");
            return 2;
        }
        string devicesDir = Environment.GetEnvironmentVariable("C4_DEVICE_DIR");
        deviceDir = Path.Combine(devicesDir ?? "", Path.GetFileName(args[port + 1]));
        if (devicesDir == null || !Directory.Exists(deviceDir))
        {
            Console.Error.WriteLine("ERROR: no device answers on " + args[port + 1]);
            return 1;
        }
        try
        {
            return run(args[command + 1], args.Skip(command + 2).ToArray());
        }
        catch (Exception ex) when (ex is IOException || ex is XmlException || ex is IndexOutOfRangeException || ex is FormatException)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            return 1;
        }
    }

    static int run(string command, string[] a)
    {
        switch (command)
        {
            case "ping":
                Console.WriteLine("ping ok");
                return 0;
            case "nv_read":
                return a.Length == 1 ? readVariant(a[0]) : nvRead(a[0], a[1], a[2]);
            case "nv_write":
                return nvWrite(a[0], a[1]);
            case "nv_load_default":
                File.Copy(device("nv_default.xml"), device("nv.xml"), true);
                return 0;
            case "set_oprt_mode":
                File.WriteAllText(device("oprt_mode"), int.Parse(a[0]).ToString());
                return 0;
            case "reset":
                File.Delete(device("oprt_mode"));
                Console.WriteLine("reset done");
                return 0;
            case "reset_wait_version":
                File.Delete(device("oprt_mode"));
                return printVersion();
            case "version":
                return printVersion();
            case "fs_read":
                File.Copy(deviceFile(a[0]), a[1], true);
                return 0;
            case "fs_write":
                Directory.CreateDirectory(Path.GetDirectoryName(deviceFile(a[1])));
                File.Copy(a[0], deviceFile(a[1]), true);
                return 0;
            case "fs_rmfile":
                if (!File.Exists(deviceFile(a[0])))
                {
                    throw new FileNotFoundException("no such file", a[0]);
                }
                File.Delete(deviceFile(a[0]));
                return 0;
            case "fs_rmdir":
                Directory.Delete(deviceFile(a[0]), true);
                return 0;
            case "swupdate":
            case "swupdate_with_provision":
                return swupdate(a[0], command == "swupdate_with_provision");
            case "push_dir":
            case "push_dir_content":
                pushDir(a[0], a[1]);
                return 0;
            default:
                Console.Error.WriteLine("ERROR: unknown command " + command);
                return 2;
        }
    }

    static string device(string name)
    {
        return Path.Combine(deviceDir, name);
    }

    static string deviceFile(string devicePath)
    {
        return Path.Combine(deviceDir, "fs", devicePath.TrimStart('/'));
    }

    static int readVariant(string item)
    {
        if (!File.Exists(device("variant")))
        {
            Console.WriteLine("nv_read " + item + " failed: ENOENT");
            return 1;
        }
        uint variant = uint.Parse(File.ReadAllText(device("variant")).Trim());
        // Four bytes, least significant first.
        string data = string.Concat(BitConverter.GetBytes(variant).Select(b => b.ToString("x2")));
        Console.WriteLine("nv_read unpack " + item + " nv_data " + data);
        return 0;
    }

    static int printVersion()
    {
        uint version = Convert.ToUInt32(File.ReadAllText(device("pkgid.txt")).Trim(), 16);
        Console.WriteLine(string.Format("pkgid {0:x8} v{1}.{2}.{3}.{4}", version, version >> 24, (version >> 16) & 0xFF, (version >> 8) & 0xFF, version & 0xFF));
        return 0;
    }

    static XmlDocument load(string path)
    {
        var doc = new XmlDocument();
        doc.Load(path);
        return doc;
    }

    /// <summary>
    /// The schema's item of that name, and of that version where one is given; null when it is not listed.
    /// </summary>
    static XmlNode schemaItem(XmlDocument schema, string name, string version)
    {
        return schema.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(item =>
            item.GetAttribute("name") == name && (version == null || item.GetAttribute("version") == version));
    }

    static int nvRead(string schemaPath, string itemsPath, string outPath)
    {
        XmlDocument schema = load(schemaPath);
        string[] names = File.ReadAllLines(itemsPath).Select(line => line.Trim()).Where(line => line != "").ToArray();
        string unknown = names.FirstOrDefault(name => schemaItem(schema, name, null) == null);
        if (unknown != null)
        {
            Console.Error.WriteLine("ERROR: item " + unknown + " is not in the schema");
            return 1;
        }
        XmlDocument nv = load(device("nv.xml"));
        var output = new XmlDocument();
        output.LoadXml("<nv></nv>");
        foreach (XmlElement item in nv.DocumentElement.ChildNodes.OfType<XmlElement>().Where(item => names.Contains(item.GetAttribute("name"))))
        {
            output.DocumentElement.AppendChild(output.ImportNode(item, true));
            Console.WriteLine("nv_read " + item.GetAttribute("name") + " " + item.GetAttribute("version"));
        }
        output.Save(outPath);
        return 0;
    }

    static int nvWrite(string schemaPath, string xmlPath)
    {
        XmlDocument schema = load(schemaPath);
        XmlElement[] items = load(xmlPath).DocumentElement.ChildNodes.OfType<XmlElement>().ToArray();
        XmlElement unknown = items.FirstOrDefault(item => schemaItem(schema, item.GetAttribute("name"), item.GetAttribute("version")) == null);
        if (unknown != null)
        {
            Console.Error.WriteLine("ERROR: item " + unknown.GetAttribute("name") + " " + unknown.GetAttribute("version") + " is not in the schema");
            return 1;
        }
        XmlDocument nv = load(device("nv.xml"));
        foreach (XmlElement item in items)
        {
            foreach (XmlElement old in nv.DocumentElement.ChildNodes.OfType<XmlElement>().Where(old => old.GetAttribute("name") == item.GetAttribute("name")).ToArray())
            {
                nv.DocumentElement.RemoveChild(old);
            }
            nv.DocumentElement.AppendChild(nv.ImportNode(item, true));
            Console.WriteLine("nv_write " + item.GetAttribute("name") + " " + item.GetAttribute("version"));
        }
        nv.Save(device("nv.xml"));
        return 0;
    }

    static int swupdate(string listPath, bool provision)
    {
        Directory.CreateDirectory(device("firmware"));
        foreach (XmlElement file in load(listPath).DocumentElement.ChildNodes.OfType<XmlElement>())
        {
            File.Copy(file.InnerText, device(Path.Combine("firmware", Path.GetFileName(file.InnerText))), true);
            Console.WriteLine("write complete " + file.InnerText);
        }
        File.Copy("pkgid.txt", device("pkgid.txt"), true);
        File.Copy(Path.Combine("configs", "default", "nv_items.xml"), device("nv_default.xml"), true);
        string prompts = Path.Combine("configs", "prompts");
        if (provision && Directory.Exists(prompts))
        {
            foreach (string dir in Directory.GetDirectories(prompts))
            {
                pushDir(dir, Path.GetFileName(dir));
            }
        }
        return 0;
    }

    static void pushDir(string source, string name)
    {
        string target = deviceFile(Path.Combine("prompts", name));
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            Console.WriteLine("write complete " + Path.Combine(name, Path.GetFileName(file)));
        }
    }
}
