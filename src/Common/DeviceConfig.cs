/*
 * Moves a device's configuration between three forms: an XML document, a list of typed in-memory
 * fields, and a UI state object. DeviceConfig owns an ordered list of ConfigField objects.
 * FromXML, SaveXML, ReadFromUI and GetUIState each walk that list in order and hand the work to
 * the matching method on every field. Each field finds its XML element through an XmlPath.
 * GetXmlNode turns that path into an XPath query, and AddXmlNode creates any missing item,
 * complex-member and member elements before setting the text. A field that cannot find or parse
 * its value logs the problem instead of failing the load, and the opus codec field first rewrites
 * older versions of its section in the loaded document.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// Holds the data of the devices configuration as specified in the assets/nv_01_flash.xml file.
    /// Implements all functions needed to interact with the config.
    /// Keep in mind that the supported items list is used when reading the configuration from CoachPlus.
    /// If you add new Items here make sure to add their item names to that list as well.
    /// </summary>
    class DeviceConfig
    {
        /// <summary>
        /// Used for indexing XmlNodes in XML-Documents
        /// </summary>
        private struct XmlPath
        {
            /// <summary>
            /// ItemName and ItemVersion together pick an item element by its name and version
            /// attributes; GetXmlNode adds the item step only when both are set.
            /// </summary>
            public string ItemName;
            public string ItemVersion;
            public string MemberName;
            /// <summary>
            /// MemberIndex is zero-based among members with the same name; GetXmlNode adds one for
            /// the XPath position, so the default 0 selects the first match.
            /// </summary>
            public int MemberIndex;
            public string ComplexMemberName;
            /// <summary>
            /// ComplexMemberIndex is zero-based in the same way as MemberIndex; a value of 1
            /// becomes the XPath position [2].
            /// </summary>
            public int ComplexMemberIndex;

            /// <summary>
            /// Copies this object, changes the item version to the specified version, then returns it
            /// </summary>
            public XmlPath CopySetVersion(string version)
            {
                // Because XmlPath is a struct, the copy leaves the caller's path untouched. The
                // codec field uses this to attach a version to a stored location, or to strip it
                // with null, without changing the shared location.
                return new XmlPath() { ItemName = ItemName, ItemVersion = version, MemberName = MemberName, MemberIndex = MemberIndex, ComplexMemberName = ComplexMemberName, ComplexMemberIndex = ComplexMemberIndex };
            }
        }

        /// <summary>
        /// Get the XmlNode at the location specified by the parameter xmlPath
        /// </summary>
        /// <param name="xmlDoc">the xmlDocument you want to get the node from</param>
        /// <param name="xmlPath">the indexer of the xml node</param>
        /// <returns>the XmlNode found at the location or an error for not finding it</returns>
        private static Utils.Result<XmlNode> GetXmlNode(XmlDocument xmlDoc, XmlPath xmlPath)
        {
            // Verify xmlPath
            if (xmlPath.ItemName == null || xmlPath.ItemVersion == null)
            {
                // The path is rejected only when the item part is incomplete and no member of
                // either kind is named. For example, ItemName set with ItemVersion null and no
                // member names fails here. ItemName null with MemberName set passes and searches
                // for that member anywhere in the document.
                if (xmlPath.ComplexMemberName == null && xmlPath.MemberName == null)
                {
                    return Utils.Result<XmlNode>.Fail("No path provided (All entries are NULL)");
                }
            }

            // Starting with "/" and then appending a step that itself begins with "/" yields "//",
            // so the first step matches at any depth. For example, the name field's path becomes
            // //item[@name="bt_name"][@version="0x201004"]/member[@name="dev_name"][1].
            string SearchNodeXPath = "/";

            //Item
            if (xmlPath.ItemName != null && xmlPath.ItemVersion != null)
            {
                // Both attributes must match. An item with the right name but a different version
                // is not found, and the codec field relies on this to detect which version of its
                // section is present.
                SearchNodeXPath += @"/item[@name=""" + xmlPath.ItemName + @"""][@version=""" + xmlPath.ItemVersion + @"""]";
            }

            //Complex Member
            if (xmlPath.ComplexMemberName != null)
            {
                // The complex-member step is appended before the member step, so a member named
                // together with a complex member is searched inside that complex member.
                SearchNodeXPath += string.Format(@"/complex-member[@name=""{0}""][{1}]", xmlPath.ComplexMemberName, xmlPath.ComplexMemberIndex + 1);
            }

            //Member
            if (xmlPath.MemberName != null)
            {
                SearchNodeXPath += string.Format(@"/member[@name=""{0}""][{1}]", xmlPath.MemberName, xmlPath.MemberIndex + 1);
            }

            //Searching the node
            XmlNode valueNode = xmlDoc.SelectSingleNode(SearchNodeXPath);
            if(valueNode == null)
            {
                // The failure message carries the XPath that was tried; callers nest it into their
                // own messages through TabbedError.
                return Utils.Result<XmlNode>.Fail("Provided field not found in the XML-Document.\n\tSearched at: " + SearchNodeXPath);
            }

            return Utils.Result<XmlNode>.Ok(valueNode);
        }

        /// <summary>
        /// Add value to the XmlDocument at the location specified in the xmlPath parameter
        /// </summary>
        /// <param name="xmlDoc">the xmlDocument you want to get the node from</param>
        /// <param name="value">The value you want to write to the XmlNode</param>
        /// <param name="xmlPath">the indexer of the xml node</param>
        /// <returns>an error if failed</returns>
        private static Utils.Result AddXmlNode(XmlDocument xmlDoc, string value, XmlPath xmlPath)
        {
            // Both the name and the version are required, because a newly created item element
            // needs both attributes for GetXmlNode to find it again.
            if(xmlPath.ItemName == null)
            {
                return Utils.Result.Fail("No item name provided in XmlPath");
            }

            if (xmlPath.ItemVersion == null)
            {
                return Utils.Result.Fail("No item version provided in XmlPath");
            }

            //Find the locations one at a time and create them until they exist

            //Item
            XmlNode Item = GetXmlNode(xmlDoc, new XmlPath() { ItemName = xmlPath.ItemName, ItemVersion = xmlPath.ItemVersion }).Data;
            if(Item == null)
            {
                // A missing item is created with its name and version attributes and appended as
                // the last child of the root element. The document must already have a root, which
                // SaveXML provides.
                Item = xmlDoc.CreateElement("item");

                var AttributeName = xmlDoc.CreateAttribute("name");
                AttributeName.Value = xmlPath.ItemName;
                var AttributeVersion = xmlDoc.CreateAttribute("version");
                AttributeVersion.Value = xmlPath.ItemVersion;

                Item.Attributes.Append(AttributeName);
                Item.Attributes.Append(AttributeVersion);

                //We reverence it again afterwards since the values are copied by the return value...
                Item = xmlDoc.DocumentElement.AppendChild(Item);
            }

            // lastNode is the parent that receives a new member: the item itself, or the complex
            // member when one is named in the path.
            XmlNode lastNode = Item;

            //Complex Member
            if (xmlPath.ComplexMemberName != null)
            {
                // Each pass looks up the complex member at the requested position; if it is
                // missing, one more complex-member element with only a name attribute is appended
                // and the loop looks again. For example, ComplexMemberIndex 2 with none present
                // appends three elements before position [3] is found.
                while (true)
                {
                    XmlNode ComplexMember = GetXmlNode(xmlDoc, new XmlPath()
                    {
                        ItemName = xmlPath.ItemName,
                        ItemVersion = xmlPath.ItemVersion,
                        ComplexMemberName = xmlPath.ComplexMemberName,
                        ComplexMemberIndex = xmlPath.ComplexMemberIndex
                    }).Data;

                    // On the found path lastNode becomes the located complex member. On the
                    // not-found path this null assignment is replaced by the appended element a
                    // few steps below.
                    lastNode = ComplexMember;

                    if (ComplexMember != null)
                    {
                        break;
                    };

                    ComplexMember = xmlDoc.CreateElement("complex-member");

                    var Attribute = xmlDoc.CreateAttribute("name");
                    Attribute.Value = xmlPath.ComplexMemberName;

                    ComplexMember.Attributes.Append(Attribute);

                    // New complex members are always appended directly under the item element.
                    lastNode = Item.AppendChild(ComplexMember);
                };
            }

            //Member
            if (xmlPath.MemberName != null)
            {
                XmlNode Member;
                // This loop works like the complex-member loop. For example, MemberIndex 1 with no
                // such member appends one element, looks again, appends a second, and then finds
                // position [2]. Only that last element receives the value; the first stays empty.
                while (true)
                {
                    Member = GetXmlNode(xmlDoc, new XmlPath()
                    {
                        ItemName = xmlPath.ItemName,
                        ItemVersion = xmlPath.ItemVersion,
                        ComplexMemberName = xmlPath.ComplexMemberName,
                        ComplexMemberIndex = xmlPath.ComplexMemberIndex,

                        MemberName = xmlPath.MemberName,
                        MemberIndex = xmlPath.MemberIndex
                    }).Data;

                    if (Member != null)
                    {
                        break;
                    }

                    // New members carry only a name attribute; their text is set once the loop has
                    // found the requested position.
                    Member = xmlDoc.CreateElement("member");

                    var Attribute = xmlDoc.CreateAttribute("name");
                    Attribute.Value = xmlPath.MemberName;

                    Member.Attributes.Append(Attribute);

                    // The member goes under lastNode, so a path with a complex member nests the
                    // member inside it rather than directly under the item.
                    Member = lastNode.AppendChild(Member);
                }

                //Value
                Member.InnerText = value;
            }

            // Apart from the two checks on the item name and version, this method always returns
            // Ok.
            return Utils.Result.Ok();
        }

        /// <summary>
        /// The constructor is private, so instances come only from FromXML and Copy. The field
        /// initializer of ConfigFieldsList still runs, so each new instance starts with fresh
        /// default field objects.
        /// </summary>
        private DeviceConfig()
        {
        }

        /// <summary>
        /// The new instance first gets the default field list from its initializer; FromConfig then
        /// replaces that list with copies of the source's fields.
        /// </summary>
        public static DeviceConfig Copy(DeviceConfig config)
        {
            DeviceConfig copy = new DeviceConfig();
            copy.FromConfig(config);

            return copy;
        }

        /// <summary>
        /// The list is replaced wholesale with each field's Copy result, in the source's order. The
        /// two configs therefore hold different field objects, and changing one leaves the other as
        /// it was.
        /// </summary>
        public void FromConfig(DeviceConfig config)
        {
            ConfigFieldsList = new List<ConfigField>();
            foreach(var field in config.ConfigFieldsList)
            {
                ConfigFieldsList.Add(field.Copy());
            }
        }

        /// <summary>
        /// Create this config from an xml document.
        /// </summary>
        /// <param name="FilePath">The file you want to read the config from</param>
        /// <returns>An instance of a Device Config</returns>
        public static Utils.Result<DeviceConfig> FromXML(string FilePath)
        {
            //Create new configuration object
            DeviceConfig config = new DeviceConfig();

            // Load the document
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // Any exception from Load, such as a missing file or malformed XML, is turned into
                // a failed result that carries its message.
                xmlDoc.Load(FilePath);
            }
            catch (Exception exception)
            {
                return Utils.Result<DeviceConfig>.Fail("ERROR: Failed to read config at " + FilePath + ": " + exception.Message);
            }

            //Read XmlDocument
            foreach (var field in config.ConfigFieldsList)
            {
                // Fields read the same document in list order. The codec field edits this
                // in-memory document while reading it. Every field class in the list returns Ok
                // from ReadFromXml after logging any problem, so with this list a load fails only
                // when the file itself cannot be loaded.
                var read = field.ReadFromXml(ref xmlDoc);
                if(!read.Success)
                {
                    return Utils.Result<DeviceConfig>.Fail("Failed to read field from XML-Config:\n" + read.TabbedError);
                }
            }

            // The document, including any codec section upgrade made while reading, is not written
            // back here. The upgrade reaches disk only if SaveXML is called later.
            return Utils.Result<DeviceConfig>.Ok(config);
        }

        /// <summary>
        /// Saves this Configuration in an XML-Format
        /// </summary>
        public void SaveXML(string FilePath)
        {
            //Create XmlDocument
            XmlDocument xmlDoc = new XmlDocument();
            // The root element must exist before any field writes, because AddXmlNode appends new
            // items to DocumentElement.
            xmlDoc.LoadXml("<nv></nv>");

            //Add all members to it
            foreach (var field in ConfigFieldsList)
            {
                // Each item element is created by the first field that writes to it, so the saved
                // file lists items in list order: bt_name first and codec_opus last. AddXmlNode
                // results are not checked. An exception thrown by a field's WriteToXml, or by
                // Save, leaves this method.
                field.WriteToXml(ref xmlDoc);
            }

            //Save it as the config-file
            xmlDoc.Save(FilePath);
        }

        /// <summary>
        /// Reads the Configuration from a config UI
        /// </summary>
        /// <param name="UI">The UI you want to read the data from</param>
        /// <returns>If an error occured</returns>
        public Utils.Result ReadFromUI(ConfigUIState UI)
        {
            // The loop stops at the first failing field. Fields earlier in the list have already
            // taken their UI values, so a failed read can leave the configuration partly updated.
            foreach (var field in ConfigFieldsList)
            {
                var read = field.ReadFromUI(ref UI);
                if(!read.Success)
                {
                    return Utils.Result.Fail("Failed to read from UI:\n" + read.TabbedError);
                }
            }

            return Utils.Result.Ok();
        }

        /// <summary>
        /// Gets a ConfigUIState from this configuration
        /// </summary>
        public ConfigUIState GetUIState()
        {
            // Each field fills only its own members of the new state; VolumePercentField writes
            // none.
            ConfigUIState UI = new ConfigUIState();

            foreach (var field in ConfigFieldsList)
            {
                field.WriteToUI(ref UI);
            }

            return UI;
        }

        /// <summary>
        /// The item names supported by the Coach Plus
        /// </summary>
        public static List<string> SupportedItemsList = new List<string>() { "bt_name", "bt_factory_name", "voice_prompt_lang", "uitaskusrcfg", "device_type_cfg", "codec_opus" };

        /// <summary>
        /// The nine entries are read, written and mirrored to the UI in this order. A new field
        /// must be added here, and its item name added to SupportedItemsList.
        /// </summary>
        private List<ConfigField> ConfigFieldsList = new List<ConfigField>()
        {
            new NameField(),
            new VoicePromptLanguageField(),
            new VolumePercentField(),
            new MutedNotificationIntervalField(),
            new LowBatteryNotificationIntervalField(),
            new AutoPowerOffIntervalField(),
            new BTVolumePromptsActiveField(),
            new DeviceTypeField(),
            new CodecOpusField()
        };

        /// <summary>
        /// Definition of an element in this configuration wrapper.
        /// It can read and write members from an xml document, and it can read and write values from and to a UI
        /// </summary>
        interface ConfigField
        {
            /// <summary>
            /// Copy must return a separate field of the same concrete type that holds the current
            /// value; FromConfig depends on this for configs that share no field objects.
            /// </summary>
            ConfigField Copy();

            /// <summary>
            /// Tries to read the member out of an XmlDocument.
            /// Automatically uses default value if reading failed.
            /// </summary>
            Utils.Result ReadFromXml(ref XmlDocument XmlDoc);

            /// <summary>
            /// Writes the member to an XmlDocument
            /// </summary>
            void WriteToXml(ref XmlDocument XmlDoc);

            /// <summary>
            /// Tries to read from ConfigUIState
            /// </summary>
            Utils.Result ReadFromUI(ref ConfigUIState UI);

            /// <summary>
            /// Sets UI values to the UIstate
            /// </summary>
            void WriteToUI(ref ConfigUIState UI);
        }

        /// <summary>
        /// used for items.
        /// Holds a name
        /// </summary>
        class NameField : ConfigField
        {
            /// <summary>
            /// After a successful read from XML or the UI this holds at most 32 characters.
            /// </summary>
            string Value;
            const string DefaultValue = "Default Name";

            /// <summary>
            /// Writes always go to this location. Reads also fall back to a second item, shown in
            /// _readFromXml.
            /// </summary>
            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "bt_name",
                ItemVersion = "0x201004",
                MemberName = "dev_name"
            };

            public ConfigField Copy()
            {
                // Only Value is carried over; the new instance's XmlLocation comes from its own
                // field initializer.
                return new NameField() { Value = Value };
            }

            private Utils.Result<string> _readFromXml(ref XmlDocument XmlDoc)
            {
                //Try with bt_name at first
                var node = GetXmlNode(XmlDoc, XmlLocation);

                // When bt_name is missing, the name comes from bt_factory_name instead. WriteToXml
                // writes only to the bt_name location, so saving a config read this way produces a
                // bt_name item.
                if(!node.Success)
                {
                    //Then try with bt_factory_name
                    node = GetXmlNode(XmlDoc, new XmlPath()
                    {
                        ItemName = "bt_factory_name",
                        ItemVersion = "0x201026",
                        MemberName = "dev_name"
                    });

                    if(!node.Success)
                    {
                        return Utils.Result<string>.Fail("No name field found in the XML-Document:\n" + node.TabbedError);
                    }
                }

                // InnerText joins all text below the member element into one string.
                string name = node.Data.InnerText;

                //Check bounds
                if (name.Length > 32)
                {
                    // For example, a 33-character name fails here, and ReadFromXml then stores
                    // "Default Name".
                    return Utils.Result<string>.Fail("Name too long in the XML-Document:\n\tName = " + name);
                }

                return Utils.Result<string>.Ok(name);
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                // Any failure, whether the node is missing or the name is too long, is logged and
                // replaced by the default, so this method always returns Ok.
                var readValue = _readFromXml(ref XmlDoc);
                if (! readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }
                else
                {
                    //Success
                    Value = readValue.Data;
                }

                return Utils.Result.Ok();
            }

            /// <summary>
            /// The stored name is written as the member's text; the result of AddXmlNode is not
            /// checked.
            /// </summary>
            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //Name, No checks needed
                AddXmlNode(XmlDoc, Value, XmlLocation);
            }

            /// <summary>
            /// A name longer than 32 characters is rejected and Value keeps its previous content;
            /// exactly 32 characters is accepted.
            /// </summary>
            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //Check bounds
                if (UI.Name.Length > 32)
                {
                    return Utils.Result.Fail("Name too long in the UI:\n\tName = " + UI.Name);
                }

                //Success
                Value = UI.Name;
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                UI.Name = Value;
            }
        }

        /// <summary>
        /// Used for Voice Prompt Language
        /// </summary>
        class VoicePromptLanguageField : ConfigField
        {
            /// <summary>
            /// The voice prompt language is a single member of its own item, with no complex
            /// member.
            /// </summary>
            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "voice_prompt_lang",
                ItemVersion = "0x201112",
                MemberName = "language"
            };

            /// <summary>
            /// ReadFromUI and WriteToUI cast between this enum and the combo box index, so the
            /// declaration order is the UI order. LENGTH is a count used as the upper bound, not a
            /// selectable language.
            /// </summary>
            enum VoicePromptLanguageEnum
            {
                ENGLISH,
                GERMAN,
                FRENCH,
                LENGTH
            };

            VoicePromptLanguageEnum Value;
            const VoicePromptLanguageEnum DefaultValue = VoicePromptLanguageEnum.ENGLISH;

            public ConfigField Copy()
            {
                return new VoicePromptLanguageField() { Value = Value };
            }

            private Utils.Result<VoicePromptLanguageEnum> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<VoicePromptLanguageEnum>.Fail("No voice prompt language field found in the XML-Document:\n" + node.TabbedError);
                }

                // The text must match exactly; for example "01" or " 1" falls to the default case
                // and is reported as out of bounds.
                switch (node.Data.InnerText)
                {
                    case "0":
                        return Utils.Result<VoicePromptLanguageEnum>.Ok(VoicePromptLanguageEnum.ENGLISH);
                    case "1":
                        return Utils.Result<VoicePromptLanguageEnum>.Ok(VoicePromptLanguageEnum.GERMAN);
                    case "2":
                        return Utils.Result<VoicePromptLanguageEnum>.Ok(VoicePromptLanguageEnum.FRENCH);
                    default:
                        return Utils.Result<VoicePromptLanguageEnum>.Fail("Voice prompt language value is out of bounds in the XML-Document\n\tlanguage = " + node.Data.InnerText);
                }
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }

                //Success
                Value = readValue.Data;

                // Read problems are only logged, so this method returns Ok.
                return Utils.Result.Ok();
            }

            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //String to Write
                string value_to_write;
                // Each enum value maps to a fixed digit string. LENGTH, or any other value,
                // throws, and the exception leaves SaveXML.
                switch (Value)
                {
                    case VoicePromptLanguageEnum.ENGLISH:
                        value_to_write = "0";
                        break;
                    case VoicePromptLanguageEnum.GERMAN:
                        value_to_write = "1";
                        break;
                    case VoicePromptLanguageEnum.FRENCH:
                        value_to_write = "2";
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported voice prompt language: " + Value);
                }

                AddXmlNode(XmlDoc, value_to_write, XmlLocation);
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //Check bounds
                if (UI.VoicePromptLanguageSelectedIndex >= (int)VoicePromptLanguageEnum.LENGTH)
                {
                    // For example, index 3, which equals LENGTH, is rejected here, and Value is
                    // left unchanged.
                    return Utils.Result.Fail(string.Format("Voice prompt language is outside of supported range in the UI:\n\tValue = {0}", UI.VoicePromptLanguageSelectedIndex));
                }

                // Indexes 0, 1 and 2 become ENGLISH, GERMAN and FRENCH through the enum's
                // declaration order.
                Value = (VoicePromptLanguageEnum)UI.VoicePromptLanguageSelectedIndex;
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                // The enum's numeric value becomes the combo box index.
                UI.VoicePromptLanguageSelectedIndex = (int) Value;
            }
        }

        /// <summary>
        /// used for Volume Percent
        /// Unsigned int from 0 to 100
        /// </summary>
        class VolumePercentField : ConfigField
        {
            /// <summary>
            /// Volume and the next four fields share the uitaskusrcfg item at the same version;
            /// each names its own member.
            /// </summary>
            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "uitaskusrcfg",
                ItemVersion = "0x211029",
                MemberName = "volume_percent"
            };

            /// <summary>
            /// After a successful XML read this lies between 0 and 100.
            /// </summary>
            UInt32 Value;
            const UInt32 DefaultValue = 50; 

            public ConfigField Copy()
            {
                return new VolumePercentField() { Value = Value };
            }

            private Utils.Result<UInt32> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<UInt32>.Fail("No volume percent field found in the XML-Document:\n" + node.TabbedError);
                }

                UInt32 val;
                // TryParse rejects signs, decimals and empty text. For example, "-5" fails here
                // and ReadFromXml stores the default 50.
                if (! UInt32.TryParse(node.Data.InnerText, out val))
                {
                    return Utils.Result<UInt32>.Fail("Volume percent is not an unsigned integer in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                //Check bounds
                if (val > 100)
                {
                    // For example, "150" parses but is rejected here, which also leads to the
                    // default 50.
                    return Utils.Result<UInt32>.Fail("Volume percent is outside of supported range [0-100] in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                return Utils.Result<UInt32>.Ok(val);
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }
                else
                {
                    //Success
                    Value = readValue.Data;
                }

                return Utils.Result.Ok();
            }

            /// <summary>
            /// The number is written in decimal through ToString.
            /// </summary>
            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //No checks needed
                AddXmlNode(XmlDoc, Value.ToString(), XmlLocation);
            }

            /// <summary>
            /// Value is not touched, so a volume read from XML is carried unchanged into the next
            /// save.
            /// </summary>
            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //There is no UI Field for that, still use the same logic

                return Utils.Result.Ok();
            }

            /// <summary>
            /// The UI state is left unchanged, because no control exists for this value.
            /// </summary>
            public void WriteToUI(ref ConfigUIState UI)
            {
                //This field is not user accessible
            }
        }

        /// <summary>
        /// Used for selecting a muted notification interval in the UI combobox
        /// </summary>
        class MutedNotificationIntervalField : ConfigField
        {
            /// <summary>
            /// The position in this list is the combo box index; for example, index 3 stands for
            /// 60. The list is static readonly and shared by all instances.
            /// </summary>
            static readonly List<UInt32> MutedIntervalValues = new List<UInt32>() { 0, 20, 40, 60, 120, 180, 240, 300 };

            /// <summary>
            /// ComplexMemberName places mute_duration inside the periodic_prompts complex member of
            /// the uitaskusrcfg item, next to the low battery interval.
            /// </summary>
            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "uitaskusrcfg",
                ItemVersion = "0x211029",

                ComplexMemberName = "periodic_prompts",
                MemberName = "mute_duration"
            };

            UInt32 Value;
            /// <summary>
            /// The default 0 is the first entry of MutedIntervalValues, so WriteToUI maps it to
            /// index 0.
            /// </summary>
            const UInt32 DefaultValue = 0;

            public ConfigField Copy()
            {
                return new MutedNotificationIntervalField() { Value = Value };
            }

            private Utils.Result<UInt32> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<UInt32>.Fail("No muted notification interval field found in the XML-Document:\n" + node.TabbedError);
                }

                UInt32 val;
                if (!UInt32.TryParse(node.Data.InnerText, out val))
                {
                    return Utils.Result<UInt32>.Fail("Muted notification interval is not an unsigned integer in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                //Check bounds
                if (val != 0 && (val < 20 || val > 300))
                {
                    // Zero and values from 20 to 300 pass; for example, 10 or 400 fails here.
                    return Utils.Result<UInt32>.Fail("Muted notification interval is outside of supported range [0] + [20-300] in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                // The parsed value is passed through Utils.FindClosestElement with the allowed
                // list, and its result is what gets stored.
                val = Utils.FindClosestElement(MutedIntervalValues, val);

                return Utils.Result<UInt32>.Ok(val);
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }

                //Success
                Value = readValue.Data;

                return Utils.Result.Ok();
            }

            /// <summary>
            /// The stored number is written in decimal through ToString.
            /// </summary>
            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //No checks needed
                AddXmlNode(XmlDoc, Value.ToString(), XmlLocation);
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //Check bounds
                if (UI.MutedNotificationIntervalSelectedIndex >= MutedIntervalValues.Count)
                {
                    return Utils.Result.Fail(string.Format("Muted notification interval is outside of supported range in the UI:\n\tValue = {0}", UI.MutedNotificationIntervalSelectedIndex));
                }

                // The list entry at the chosen index becomes the value; for example, index 4
                // stores 120.
                Value = MutedIntervalValues[UI.MutedNotificationIntervalSelectedIndex];
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                // List.IndexOf returns -1 when Value is not an entry of the list.
                UI.MutedNotificationIntervalSelectedIndex = MutedIntervalValues.IndexOf(Value);
            }
        }

        /// <summary>
        /// Used for selecting a low battery notification interval in the UI combobox
        /// </summary>
        class LowBatteryNotificationIntervalField : ConfigField
        {
            /// <summary>
            /// These are the same eight entries as the muted interval list; the position is the
            /// combo box index.
            /// </summary>
            static readonly List<UInt32> LowBatteryIntervalValues = new List<UInt32>() { 0, 20, 40, 60, 120, 180, 240, 300 };

            /// <summary>
            /// low_battery_duration lives in the same periodic_prompts complex member as
            /// mute_duration, so both fields write into one complex-member element.
            /// </summary>
            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "uitaskusrcfg",
                ItemVersion = "0x211029",

                ComplexMemberName = "periodic_prompts",
                MemberName = "low_battery_duration"
            };

            UInt32 Value;
            /// <summary>
            /// The default 300 is the last list entry, so WriteToUI maps it to index 7.
            /// </summary>
            const UInt32 DefaultValue = 300;

            public ConfigField Copy()
            {
                return new LowBatteryNotificationIntervalField() { Value = Value };
            }

            private Utils.Result<UInt32> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<UInt32>.Fail("No low battery notification interval field found in the XML-Document:\n" + node.TabbedError);
                }

                UInt32 val;
                if (!UInt32.TryParse(node.Data.InnerText, out val))
                {
                    return Utils.Result<UInt32>.Fail("Low battery notification interval is not an unsigned integer in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                //Check bounds
                if (val != 0 && (val < 20 || val > 300))
                {
                    // Zero and values from 20 to 300 pass; any other value leads ReadFromXml to
                    // store the default 300.
                    return Utils.Result<UInt32>.Fail("Low battery notification interval is outside of supported range [0] + [20-300] in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                // The parsed value is passed through Utils.FindClosestElement with the allowed
                // list, and its result is stored.
                val = Utils.FindClosestElement(LowBatteryIntervalValues, val);

                return Utils.Result<UInt32>.Ok(val);
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }
                else
                {
                    //Success
                    Value = readValue.Data;
                }

                return Utils.Result.Ok();
            }

            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //No checks needed
                AddXmlNode(XmlDoc, Value.ToString(), XmlLocation);
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //Check bounds
                if (UI.LowBatteryNotificationIntervalSelectedIndex >= LowBatteryIntervalValues.Count)
                {
                    return Utils.Result.Fail(string.Format("Low battery notification interval is outside of supported range in the UI:\n\tValue = {0}", UI.LowBatteryNotificationIntervalSelectedIndex));
                }

                // The list entry at the chosen index becomes the value; for example, index 0
                // stores 0.
                Value = LowBatteryIntervalValues[UI.LowBatteryNotificationIntervalSelectedIndex];
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                // List.IndexOf returns -1 when Value is not one of the eight entries.
                UI.LowBatteryNotificationIntervalSelectedIndex = LowBatteryIntervalValues.IndexOf(Value);
            }
        }

        /// <summary>
        /// used for Auto Power off interval
        /// UInt32 in seconds 0 for off, 300 - 21600
        /// </summary>
        class AutoPowerOffIntervalField : ConfigField
        {
            /// <summary>
            /// The values are in seconds, and the position in the list is the combo box index; for
            /// example, index 2 stands for 900.
            /// </summary>
            static readonly List<UInt32> AutoPowerOffValues = new List<UInt32>() { 0, 300, 900, 3600, 7200, 21600 };

            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "uitaskusrcfg",
                ItemVersion = "0x211029",
                MemberName = "auto_power_off_s"
            };

            UInt32 Value;
            /// <summary>
            /// The default 300 is the second list entry, so WriteToUI maps it to index 1.
            /// </summary>
            const UInt32 DefaultValue = 300;

            public ConfigField Copy()
            {
                return new AutoPowerOffIntervalField() { Value = Value };
            }

            private Utils.Result<UInt32> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<UInt32>.Fail("No auto power off interval field found in the XML-Document:\n" + node.TabbedError);
                }

                UInt32 val;
                if (!UInt32.TryParse(node.Data.InnerText, out val))
                {
                    return Utils.Result<UInt32>.Fail("Auto power off interval is not an unsigned integer in the XML-Document:\n\tValue = " + node.Data.InnerText);
                }

                // Unlike the two interval fields, no range check comes first. Any unsigned number
                // goes straight to Utils.FindClosestElement with this list.
                val = Utils.FindClosestElement(AutoPowerOffValues, val);

                return Utils.Result<UInt32>.Ok(val);
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }
                else
                {
                    //Success
                    Value = readValue.Data;
                }

                return Utils.Result.Ok();
            }

            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //No checks needed
                AddXmlNode(XmlDoc, Value.ToString(), XmlLocation);
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //Check bounds
                if (UI.AutoPowerOffIntervalSelectedIndex >= AutoPowerOffValues.Count)
                {
                    return Utils.Result.Fail(string.Format("Auto power off interval is outside of supported range in the UI:\n\tValue = {0}", UI.AutoPowerOffIntervalSelectedIndex));
                }

                // The list entry at the chosen index becomes the value; for example, index 5
                // stores 21600.
                Value = AutoPowerOffValues[UI.AutoPowerOffIntervalSelectedIndex];
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                // List.IndexOf returns -1 when Value is not one of the six entries.
                UI.AutoPowerOffIntervalSelectedIndex = AutoPowerOffValues.IndexOf(Value);
            }
        }

        /// <summary>
        /// used for bt_volume_prompts / BTVolumePromptsActive
        /// Last Uiddly button had the caption Use Volume Button UI prompts 
        /// </summary>
        class BTVolumePromptsActiveField : ConfigField
        {
            /// <summary>
            /// The default is used only when the member is missing or holds text other than "0" or
            /// "1".
            /// </summary>
            bool DefaultValue = true;

            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "uitaskusrcfg",
                ItemVersion = "0x211029",
                MemberName = "bt_vol_prompts_active"
            };

            bool Value;

            public ConfigField Copy()
            {
                return new BTVolumePromptsActiveField() { Value = Value };
            }

            private Utils.Result<bool> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<bool>.Fail("No bt volume prompts active field found in the XML-Document:\n" + node.TabbedError);
                }

                // Only the exact texts "0" and "1" are accepted; "true" or "2" is reported as not
                // a bool.
                switch (node.Data.InnerText)
                {
                    case "0":
                        return Utils.Result<bool>.Ok(false);
                    case "1":
                        return Utils.Result<bool>.Ok(true);
                    default:
                        return Utils.Result<bool>.Fail("BT volume prompts active field is not a bool value:\n\tValue = " + node.Data.InnerText);
                }
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }
                else
                {
                    //Success
                    Value = readValue.Data;
                }

                return Utils.Result.Ok();
            }

            /// <summary>
            /// The flag is stored as "1" or "0", the two texts _readFromXml accepts.
            /// </summary>
            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //No checks needed
                AddXmlNode(XmlDoc, Value ? "1" : "0", XmlLocation);
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //There is no intput validation for a checkbox
                Value = UI.BTVolumePromptsActive;
                // The checkbox state is copied without a range check.
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                UI.BTVolumePromptsActive = Value;
            }
        }


        class DeviceTypeField : ConfigField
        {
            /// <summary>
            /// The device type is a single member of its own item.
            /// </summary>
            XmlPath XmlLocation = new XmlPath()
            {
                ItemName = "device_type_cfg",
                ItemVersion = "0x201010",
                MemberName = "device_type"
            };

            /// <summary>
            /// ReadFromUI and WriteToUI cast between this enum and the combo box index, so the
            /// declaration order is the UI order. LENGTH is a count bound, not a device type.
            /// </summary>
            enum DeviceTypeEnum
            {
                DYNAMIC_TALKER,
                FIXED_TALKER,
                LISTENER_ONLY,
                LENGTH
            };

            DeviceTypeEnum Value;
            const DeviceTypeEnum DefaultValue = DeviceTypeEnum.DYNAMIC_TALKER;

            public ConfigField Copy()
            {
                return new DeviceTypeField() { Value = Value };
            }

            private Utils.Result<DeviceTypeEnum> _readFromXml(ref XmlDocument XmlDoc)
            {
                var node = GetXmlNode(XmlDoc, XmlLocation);

                if (!node.Success)
                {
                    return Utils.Result<DeviceTypeEnum>.Fail("No device type field found in the XML-Document:\n" + node.TabbedError);
                }

                // The text must be exactly "0", "1" or "2"; anything else is reported as out of
                // bounds.
                switch (node.Data.InnerText)
                {
                    case "0":
                        return Utils.Result<DeviceTypeEnum>.Ok(DeviceTypeEnum.DYNAMIC_TALKER);
                    case "1":
                        return Utils.Result<DeviceTypeEnum>.Ok(DeviceTypeEnum.FIXED_TALKER);
                    case "2":
                        return Utils.Result<DeviceTypeEnum>.Ok(DeviceTypeEnum.LISTENER_ONLY);
                    default:
                        return Utils.Result<DeviceTypeEnum>.Fail("Device type value is out of bounds in the XML-Document\n\tValue = " + node.Data.InnerText);
                }
            }

            /// <summary>
            /// Automatically checks bounds and sets value to default if there is an error
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                    Value = DefaultValue;
                }

                //Success
                Value = readValue.Data;

                return Utils.Result.Ok();
            }

            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //String to Write
                string value_to_write;
                // Each enum value maps to a fixed digit string. LENGTH, or any other value, throws
                // out of SaveXML.
                switch (Value)
                {
                    case DeviceTypeEnum.DYNAMIC_TALKER:
                        value_to_write = "0";
                        break;
                    case DeviceTypeEnum.FIXED_TALKER:
                        value_to_write = "1";
                        break;
                    case DeviceTypeEnum.LISTENER_ONLY:
                        value_to_write = "2";
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported device type: " + Value);
                }

                AddXmlNode(XmlDoc, value_to_write, XmlLocation);
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                //Check bounds
                if (UI.DeviceTypeSelectedIndex >= (int)DeviceTypeEnum.LENGTH)
                {
                    // For example, index 3, which equals LENGTH, is rejected, and Value stays
                    // unchanged.
                    return Utils.Result.Fail(string.Format("Device type is outside of supported range in the UI:\n\tValue = {0}", UI.DeviceTypeSelectedIndex));
                }

                // Indexes 0, 1 and 2 become DYNAMIC_TALKER, FIXED_TALKER and LISTENER_ONLY through
                // the declaration order.
                Value = (DeviceTypeEnum)UI.DeviceTypeSelectedIndex;
                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                UI.DeviceTypeSelectedIndex = (int)Value;
            }
        }

        /// <summary>
        /// Holds all values of the codec opus section, as well as their default values.
        /// </summary>
        class CodecOpusField : ConfigField
        {
            /// <summary>
            /// Every member location below uses this item name, so all codec members are children
            /// of the one codec_opus item.
            /// </summary>
            const string ItemName = "codec_opus";

            static readonly XmlPath XmlLocation = new XmlPath()
            {
                ItemName = ItemName,
                ItemVersion = "0x210319",
                MemberName = "dtx"
            };

            //Holds one value, its default value and its xml location of the current version
            class XmlMember
            {
                /// <summary>
                /// The member's text is held and written verbatim; no parsing or range check is
                /// applied.
                /// </summary>
                public string Value;
                public string DefaultValue;
                /// <summary>
                /// The stored location has no version. Each lookup or write adds one through
                /// CopySetVersion, so the same member can be found in any version of the section.
                /// </summary>
                public XmlPath XmlLocation;

                public XmlMember Copy()
                {
                    // Passing null keeps the copied location versionless, like the locations set
                    // up in the field initializers.
                    return new XmlMember() { Value = Value, DefaultValue = DefaultValue, XmlLocation = XmlLocation.CopySetVersion(null) };
                }
            }

            //All members of the current version
            List<XmlMember> MembersOfCurrentVersion;

            /// <summary>
            /// etsi_bitrate is not part of MembersOfCurrentVersion. It is read only while upgrading
            /// the oldest section version, where it is removed from the section.
            /// </summary>
            XmlMember etsi_bitrate = new XmlMember()
            {
                DefaultValue = "19500",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "etsi_bitrate" }
            };
            XmlMember apptype = new XmlMember()
            {
                DefaultValue = "2048",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "apptype" }
            };
            XmlMember bandwidth = new XmlMember()
            {
                DefaultValue = "1103",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "bandwidth" }
            };
            XmlMember bitrate = new XmlMember()
            {
                DefaultValue = "18300",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "bitrate" }
            };
            XmlMember vbr = new XmlMember()
            {
                DefaultValue = "1",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "vbr" }
            };
            XmlMember complexity = new XmlMember()
            {
                DefaultValue = "2",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "complexity" }
            };
            XmlMember signal_type = new XmlMember()
            {
                DefaultValue = "3001",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "signal_type" }
            };
            XmlMember dtx = new XmlMember()
            {
                DefaultValue = "1",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "dtx" }
            };
            XmlMember lsb_depth = new XmlMember()
            {
                DefaultValue = "12",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "lsb_depth" }
            };
            XmlMember inband_fec = new XmlMember()
            {
                DefaultValue = "1",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "inband_fec" }
            };
            XmlMember packet_loss_perc = new XmlMember()
            {
                DefaultValue = "10",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "packet_loss_perc" }
            };
            XmlMember enable_comfort_noise = new XmlMember()
            {
                DefaultValue = "0",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "enable_comfort_noise" }
            };
            XmlMember vad_percent = new XmlMember()
            {
                DefaultValue = "10",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "vad_percent" }
            };
            XmlMember enable_periodic_dtx_frame = new XmlMember()
            {
                DefaultValue = "0",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "enable_periodic_dtx_frame" }
            };

            XmlMember lbr_mode_enabled = new XmlMember()
            {
                DefaultValue = "1",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "lbr_mode_enabled" }
            };
            XmlMember lbr_bitrate = new XmlMember()
            {
                DefaultValue = "9600",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "lbr_bitrate" }
            };
            XmlMember lbr_slot_capacity = new XmlMember()
            {
                DefaultValue = "121",
                XmlLocation = new XmlPath() { ItemName = ItemName, MemberName = "lbr_slot_capacity" }
            };

            public CodecOpusField()
            {
                // The list holds the same objects as the named fields. A value set through the
                // list during a read is therefore the value dtx exposes to the UI methods, and the
                // reverse. It has sixteen members.
                MembersOfCurrentVersion = new List<XmlMember>()
                {
                    apptype,
                    bandwidth,
                    bitrate,
                    vbr,
                    complexity,
                    signal_type,
                    dtx,
                    lsb_depth,
                    inband_fec,
                    packet_loss_perc,
                    enable_comfort_noise,
                    vad_percent,
                    enable_periodic_dtx_frame,
                    lbr_mode_enabled,
                    lbr_bitrate,
                    lbr_slot_capacity
                };
            }

            public ConfigField Copy()
            {
                // The object initializer runs after the constructor has already built
                // MembersOfCurrentVersion from the original field objects.
                CodecOpusField copy = new CodecOpusField()
                {
                    etsi_bitrate = etsi_bitrate.Copy(),
                    apptype = apptype.Copy(),
                    bandwidth = bandwidth.Copy(),
                    bitrate = bitrate.Copy(),
                    vbr = vbr.Copy(),
                    complexity = complexity.Copy(),
                    signal_type = signal_type.Copy(),
                    dtx = dtx.Copy(),
                    lsb_depth = lsb_depth.Copy(),
                    inband_fec = inband_fec.Copy(),
                    packet_loss_perc = packet_loss_perc.Copy(),
                    enable_comfort_noise = enable_comfort_noise.Copy(),
                    vad_percent = vad_percent.Copy(),
                    enable_periodic_dtx_frame = enable_periodic_dtx_frame.Copy(),
                    lbr_mode_enabled = lbr_mode_enabled.Copy(),
                    lbr_bitrate = lbr_bitrate.Copy(),
                    lbr_slot_capacity = lbr_slot_capacity.Copy(),
                };

                //The list built by the constructor still refers to the replaced members
                copy.MembersOfCurrentVersion = new List<XmlMember>()
                {
                    copy.apptype, copy.bandwidth, copy.bitrate, copy.vbr, copy.complexity, copy.signal_type, copy.dtx, copy.lsb_depth,
                    copy.inband_fec, copy.packet_loss_perc, copy.enable_comfort_noise, copy.vad_percent, copy.enable_periodic_dtx_frame,
                    copy.lbr_mode_enabled, copy.lbr_bitrate, copy.lbr_slot_capacity
                };

                return copy;
            }

            private Utils.Result _readFromXml(ref XmlDocument XmlDoc)
            {
                //All coachplus checked devices with 0x200731 where device typ cheerleader, these dont need new values
                //All coachplus checked devices with 0x210315 had enable_comfort_noise
                //All coachplus checked devices whit 0x210318 and below had enable_periodic_dtx_frame
                //All coachplus checked devices whit 0x210319 had lbr mode enabled, lbr_bitrate and lbr_slot_capacity
                //Also no value was exactly the same as another device with another type of member and lo and behold we have an opportunity to upgrade devices in the field..
                //Therefore this code tries to read all members, then upgrades the section to whatever is the newest version and templates in default values for all values not in an old section

                //We always read all fields
                //If they are not there we report an error and take default values
                //Then we upgrade the version of the codec section and fill missing fields with default values
                //We do this incrementally
                //I.e first 210315->210318->210319, this only works because all codec sections of previous versions are always a subset of the codec section of the furtheron version

                string ItemVersion = "0x200731";
                // Each step looks for a section at ItemVersion, adds the members new in
                // ItemVersionTarget, and relabels the section's version attribute, so the next
                // step finds the same element. A section found at the oldest version passes
                // through all three steps and gains five members; a section already at 0x210318
                // gains only the three lbr members.
                string ItemVersionTarget = "0x210315";

                //Read etsi_bitrate (default till 210315)

                //Fields for previous versions
                var codec_section = GetXmlNode(XmlDoc, new XmlPath()
                {
                    ItemName = ItemName,
                    ItemVersion = ItemVersion
                });
                // The value is reset first, so it ends as the default whenever no oldest-version
                // section, or no etsi_bitrate member in it, is found.
                etsi_bitrate.Value = etsi_bitrate.DefaultValue;

                if (codec_section.Success)
                {
                    // Read ETSI bitrate in 0x200731
                    var read = GetXmlNode(XmlDoc, etsi_bitrate.XmlLocation.CopySetVersion(ItemVersion));
                    if(read.Success)
                    {
                        etsi_bitrate.Value = read.Data.InnerText;
                        // Removing the element means the upgraded section no longer carries
                        // etsi_bitrate, which the newer versions do not list.
                        codec_section.Data.RemoveChild(read.Data);
                    }

                    //Add enable_comfort_noise (new with 0x210315)
                    var add = AddXmlNode(XmlDoc, enable_comfort_noise.DefaultValue, enable_comfort_noise.XmlLocation.CopySetVersion(ItemVersion));
                    // AddXmlNode fails only when the path lacks an item name or version, and both
                    // are set here. If the member already exists, its text is replaced by the
                    // default.
                    if(!add.Success)
                    {
                        return Utils.Result.Fail("Failed to upgrade \"codec_opus\" section from " + ItemVersion + " to " + ItemVersionTarget + ".\nCouldn't add field \"enable_comfort_noise\".");
                    }

                    //Upgrade the version of the codec section
                    codec_section.Data.Attributes.GetNamedItem("version").Value = ItemVersionTarget;
                }

                // After the relabel, the lookup below finds the same section under its new
                // version, so the upgrades chain within one call.
                ItemVersion = ItemVersionTarget;
                ItemVersionTarget = "0x210318";

                codec_section = GetXmlNode(XmlDoc, new XmlPath()
                {
                    ItemName = ItemName,
                    ItemVersion = ItemVersion
                });

                if (codec_section.Success)
                {
                    //Add enable_periodic_dtx_frame (new with 0x210318)
                    var add = AddXmlNode(XmlDoc, enable_periodic_dtx_frame.DefaultValue, enable_periodic_dtx_frame.XmlLocation.CopySetVersion(ItemVersion));
                    if (!add.Success)
                    {
                        return Utils.Result.Fail("Failed to upgrade \"codec_opus\" section from " + ItemVersion + " to " + ItemVersionTarget + ".\nCouldn't add field \"enable_periodic_dtx_frame\".");
                    }

                    //Upgrade the version of the codec section
                    codec_section.Data.Attributes.GetNamedItem("version").Value = ItemVersionTarget;
                }

                ItemVersion = ItemVersionTarget;
                ItemVersionTarget = "0x210319";

                codec_section = GetXmlNode(XmlDoc, new XmlPath()
                {
                    ItemName = ItemName,
                    ItemVersion = ItemVersion
                });

                if (codec_section.Success)
                {
                    // The three lbr members are added with their defaults in one step. An lbr
                    // member already present in a 0x210318 section has its text replaced by the
                    // default.
                    var add = AddXmlNode(XmlDoc, lbr_mode_enabled.DefaultValue, lbr_mode_enabled.XmlLocation.CopySetVersion(ItemVersion));
                    if (!add.Success)
                    {
                        return Utils.Result.Fail("Failed to upgrade \"codec_opus\" section from " + ItemVersion + " to " + ItemVersionTarget + ".\nCouldn't add field \"lbr_mode_enabled\".");
                    }

                    add = AddXmlNode(XmlDoc, lbr_bitrate.DefaultValue, lbr_bitrate.XmlLocation.CopySetVersion(ItemVersion));
                    if (!add.Success)
                    {
                        return Utils.Result.Fail("Failed to upgrade \"codec_opus\" section from " + ItemVersion + " to " + ItemVersionTarget + ".\nCouldn't add field \"lbr_bitrate\".");
                    }

                    add = AddXmlNode(XmlDoc, lbr_slot_capacity.DefaultValue, lbr_slot_capacity.XmlLocation.CopySetVersion(ItemVersion));
                    if (!add.Success)
                    {
                        return Utils.Result.Fail("Failed to upgrade \"codec_opus\" section from " + ItemVersion + " to " + ItemVersionTarget + ".\nCouldn't add field \"lbr_slot_capacity\".");
                    }

                    //Upgrade the version of the codec section
                    codec_section.Data.Attributes.GetNamedItem("version").Value = ItemVersionTarget;
                }

                ItemVersion = ItemVersionTarget; //So we can introduce 0x21031a with need for upgrades
                // Only the section at the newest version is read member by member; by now any
                // older section found above has been relabelled to it.
                codec_section = GetXmlNode(XmlDoc, new XmlPath()
                {
                    ItemName = ItemName,
                    ItemVersion = ItemVersion
                });

                // Only a section at 0x210319 is read member by member. If no known version of the
                // section exists, every member gets its default below.
                if (codec_section.Success)
                {
                    // Messages for every missing member are gathered, and reading goes on, so each
                    // member ends with either its read text or its default.
                    string OutputMessage = "";

                    //Read all members
                    foreach (var member in MembersOfCurrentVersion)
                    {
                        var read = GetXmlNode(XmlDoc, member.XmlLocation.CopySetVersion(ItemVersion));
                        if (read.Success)
                        {
                            // The member's text is kept verbatim.
                            member.Value = read.Data.InnerText;
                        }
                        else
                        {
                            OutputMessage +=
                                "Failed to read member \"" + member.XmlLocation.MemberName + "\":" + "\n" +
                                read.TabbedError + "\n" +
                                "Setting default value: DefaultValue = " + member.DefaultValue + "\n";

                            member.Value = member.DefaultValue;
                        }
                    }

                    // Members that were found keep their read text even when this failure is
                    // returned; ReadFromXml only logs it.
                    if (OutputMessage != "")
                    {
                        return Utils.Result.Fail(OutputMessage);
                    }

                    return Utils.Result.Ok();
                }

                // With no section at any known version, every current member gets its default, and
                // etsi_bitrate keeps the default set above.
                foreach (var member in MembersOfCurrentVersion)
                {
                    member.Value = member.DefaultValue;
                }
                return Utils.Result.Fail("No codec_opus node found");
            }

            /// <summary>
            /// Failures are only logged; missing members already received their default values while reading
            /// </summary>
            public Utils.Result ReadFromXml(ref XmlDocument XmlDoc)
            {
                // This always returns Ok, so a damaged or missing codec section never fails
                // FromXML.
                var readValue = _readFromXml(ref XmlDoc);
                if (!readValue.Success)
                {
                    // No value is assigned here: missing members were already defaulted inside
                    // _readFromXml.
                    Logger.GetLogger().Print("Failed to read value from xml.", true);
                    Logger.GetLogger().Print(readValue.TabbedError, true);
                    Logger.GetLogger().Print("Setting default value.", true);
                }

                return Utils.Result.Ok();
            }

            public void WriteToXml(ref XmlDocument XmlDoc)
            {
                //Used to be special for version handling but now we always write a consistent version, so we dont need that!
                foreach (var member in MembersOfCurrentVersion)
                {
                    // Every current member is written at the newest version, the same one
                    // _readFromXml ends on, so a saved file is read back without any upgrade step.
                    // etsi_bitrate is not in the list and is not written.
                    AddXmlNode(XmlDoc, member.Value, member.XmlLocation.CopySetVersion("0x210319"));
                }
            }

            public Utils.Result ReadFromUI(ref ConfigUIState UI)
            {
                // Only dtx is tied to the UI; all other codec members keep the values read from
                // XML or their defaults.
                dtx.Value = UI.SpeechActivationEnabled ? "1" : "0";

                return Utils.Result.Ok();
            }

            public void WriteToUI(ref ConfigUIState UI)
            {
                // "1" maps to true and "0" to false. Any other text falls back to comparing the
                // default with "1"; for example, "2" shows as true because the default of dtx is
                // "1".
                UI.SpeechActivationEnabled = dtx.Value == "1" ? true : dtx.Value == "0" ? false : dtx.DefaultValue == "1";
            }
        }
    }
}
