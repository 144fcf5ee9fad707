/*
 * Holds TSM tape settings and converts them between a dictionary keyed by TSMOption values and a
 * flat "Key=Value|" string. Read takes each option from the dictionary by its enum key or by its
 * name. Write stores every option that has a value and removes the empty ones. ToHashTable and the
 * implicit Hashtable conversion both build a fresh table through Write. ToString serializes that
 * table, and Parse rebuilds a model from such a string. Equals and GetHashCode both compare the
 * ToString text, so two models are equal when their written options match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [Serializable]
    public sealed class TsmConfigModel : IEquatable<TsmConfigModel>
    {
        /// <summary>
        /// Fields may hold null, but every string property returns empty for null and stores empty
        /// for null, and Write treats null and empty alike by removing the key.
        /// </summary>
        private string clientNode;
        private string clientOwnerPassword;
        private string fileSpace;
        private string highLevel;
        private string lowLevel;
        private string configFile;
        private string managementClass;
        /// <summary>
        /// Null means the option is not set and Write leaves it out; true or false is written as a
        /// boxed bool.
        /// </summary>
        private bool? includeInactive;
        /// <summary>
        /// Neither Read nor Write touches this field, so it takes no part in ToString, Equals or
        /// GetHashCode.
        /// </summary>
        private string referenceClientNode;
        private string tcpServerAddress;
        private string tcpPort;
        private string id;

        public TsmConfigModel()
        {
        }

        /// <summary>
        /// Fields whose options are missing from config stay null and read as empty.
        /// </summary>
        public TsmConfigModel(IDictionary config)
        {
            Read(config);
        }

        /// <summary>
        /// Only these three fields are set; the others stay null and read as empty.
        /// </summary>
        public TsmConfigModel(string configFile, string highLevel, string lowLevel)
        {
            this.configFile = configFile;
            this.highLevel = highLevel;
            this.lowLevel = lowLevel;
        }

        public string ClientNode
        {
            get { return clientNode ?? string.Empty; }
            set { clientNode = value ?? string.Empty; }
        }

        public string ClientOwnerPassword
        {
            get { return clientOwnerPassword ?? string.Empty; }
            set { clientOwnerPassword = value ?? string.Empty; }
        }

        public string FileSpace
        {
            get { return fileSpace ?? string.Empty; }
            set { fileSpace = value ?? string.Empty; }
        }

        public string HighLevel
        {
            get { return highLevel ?? string.Empty; }
            set { highLevel = value ?? string.Empty; }
        }

        public string LowLevel
        {
            get { return lowLevel ?? string.Empty; }
            set { lowLevel = value ?? string.Empty; }
        }

        public string ManagementClass
        {
            get { return managementClass ?? string.Empty; }
            set { managementClass = value ?? string.Empty; }
        }

        public string ConfigFile
        {
            get { return configFile ?? string.Empty; }
            set { configFile = value ?? string.Empty; }
        }

        public bool? IncludeInactive
        {
            get { return includeInactive; }
            set { includeInactive = value; }
        }

        public string ReferenceClientNode
        {
            get { return referenceClientNode ?? string.Empty; }
            set { referenceClientNode = value ?? string.Empty; }
        }

        public string TcpServerAddress
        {
            get { return tcpServerAddress ?? string.Empty; }
            set { tcpServerAddress = value ?? string.Empty; }
        }

        public string TcpPort
        {
            get { return tcpPort ?? string.Empty; }
            set { tcpPort = value ?? string.Empty; }
        }

        public string Id
        {
            get { return id ?? string.Empty; }
            set { id = value ?? string.Empty; }
        }

        /// <summary>
        /// Write starts from an empty table here, so the result holds only the options that have
        /// values.
        /// </summary>
        public Hashtable ToHashTable()
        {
            Hashtable result = new Hashtable();
            Write(result);

            return result;
        }

        /// <summary>
        /// Looks up the enum key first and the option's name as a string key second. A value that
        /// is not a string becomes null through the as cast, and a missing key leaves value
        /// unchanged.
        /// </summary>
        private void TryReadStringValue(TSMOption option, IDictionary dict, ref string value)
        {
            if(dict.Contains(option))
            {
                value = dict[option] as string;
            }
            else
            {
                string optionName = Enum.GetName(typeof(TSMOption), option);
                if(dict.Contains(optionName))
                {
                    value = dict[optionName] as string;
                }
            }
        }

        /// <summary>
        /// Parses the value's text with bool.TryParse, so a bool true and the string "True" both
        /// give true, and unparseable text leaves value unchanged. A null under the enum key falls
        /// through to the lookup by name.
        /// </summary>
        private void TryReadBoolValue(TSMOption option, IDictionary dict, ref bool? value)
        {
            if (dict.Contains(option) && dict[option] != null)
            {
                bool result;
                if (bool.TryParse(dict[option].ToString(), out result))
                {
                    value = result;
                }
            }
            else
            {
                string optionName = Enum.GetName(typeof (TSMOption), option);
                bool result;
                if (dict.Contains(optionName) && dict[optionName] != null && bool.TryParse(dict[optionName].ToString(), out result))
                {
                    value = result;
                }
            }
        }

        /// <summary>
        /// Expects a boxed ulong under the enum key or the name key, and stores its decimal text.
        /// </summary>
        private void TryReadIntValue(TSMOption option, IDictionary dict, ref string value)
        {
            if (dict.Contains(option) && dict[option] != null)
            {
                value = ((ulong)dict[option]).ToString();
            }
            else
            {
                string optionName = Enum.GetName(typeof(TSMOption), option);
                if (dict.Contains(optionName) && dict[optionName] != null)
                {
                    value = ((ulong)dict[optionName]).ToString();
                }
            }
        }

        /// <summary>
        /// Only fields whose options are present are overwritten, so reading into an existing model
        /// merges the dictionary into it rather than resetting it.
        /// </summary>
        public void Read(IDictionary config)
        {
            ArgumentHelper.AssertNotNull(config, "config");

            TryReadStringValue(TSMOption.ClientNode, config, ref clientNode);
            TryReadStringValue(TSMOption.ClientOwnerPassword, config, ref clientOwnerPassword);
            TryReadStringValue(TSMOption.ConfigFile, config, ref configFile);
            TryReadStringValue(TSMOption.FileSpace, config, ref fileSpace);
            TryReadStringValue(TSMOption.HighLevel, config, ref highLevel);
            TryReadStringValue(TSMOption.LowLevel, config, ref lowLevel);
            TryReadStringValue(TSMOption.ManagementClass, config, ref managementClass);

            TryReadBoolValue(TSMOption.IncludeInactive, config, ref includeInactive);

            // TCP config arguments
            TryReadStringValue(TSMOption.TcpServerAddress, config, ref tcpServerAddress);
            TryReadStringValue(TSMOption.TcpPort, config, ref tcpPort);

            TryReadStringValue(TSMOption.Id, config, ref id);
            // A non-string Id leaves id null after the as cast, so a second attempt reads it as a
            // number. Example: an Id stored as 42UL becomes "42".
            if (string.IsNullOrEmpty(id))
            {
                // in case id was passed as an integer, try to read it as one
                TryReadIntValue(TSMOption.Id, config, ref id);
            }
        }

        /// <summary>
        /// Each option is set when it has a value and removed otherwise, so writing into a
        /// dictionary that already holds older options clears the ones that are now empty. Keys are
        /// written as TSMOption values, not as names.
        /// </summary>
        public void Write(IDictionary config)
        {
            ArgumentHelper.AssertNotNull(config, "config");

            if (!string.IsNullOrEmpty(clientNode))
            {
                config[TSMOption.ClientNode] = clientNode;
            }
            else
            {
                config.Remove(TSMOption.ClientNode);
            }

            if (!string.IsNullOrEmpty(clientOwnerPassword))
            {
                config[TSMOption.ClientOwnerPassword] = clientOwnerPassword;
            }
            else
            {
                config.Remove(TSMOption.ClientOwnerPassword);
            }

            if (!string.IsNullOrEmpty(configFile))
            {
                config[TSMOption.ConfigFile] = configFile;
            }
            else
            {
                config.Remove(TSMOption.ConfigFile);
            }

            if (!string.IsNullOrEmpty(fileSpace))
            {
                config[TSMOption.FileSpace] = fileSpace;
            }
            else
            {
                config.Remove(TSMOption.FileSpace);
            }

            if (!string.IsNullOrEmpty(highLevel))
            {
                config[TSMOption.HighLevel] = highLevel;
            }
            else
            {
                config.Remove(TSMOption.HighLevel);
            }

            if (!string.IsNullOrEmpty(lowLevel))
            {
                config[TSMOption.LowLevel] = lowLevel;
            }
            else
            {
                config.Remove(TSMOption.LowLevel);
            }

            if (!string.IsNullOrEmpty(managementClass))
            {
                config[TSMOption.ManagementClass] = managementClass;
            }
            else
            {
                config.Remove(TSMOption.ManagementClass);
            }

            // The boxed bool can be read back by TryReadBoolValue through its ToString text.
            if (includeInactive != null)
            {
                config[TSMOption.IncludeInactive] = includeInactive.Value;
            }
            else
            {
                config.Remove(TSMOption.IncludeInactive);
            }

            // TCP config options
            if (!string.IsNullOrEmpty(tcpServerAddress))
            {
                config[TSMOption.TcpServerAddress] = tcpServerAddress;
            }
            else
            {
                config.Remove(TSMOption.TcpServerAddress);
            }

            if (!string.IsNullOrEmpty(tcpPort))
            {
                config[TSMOption.TcpPort] = tcpPort;
            }
            else
            {
                config.Remove(TSMOption.TcpPort);
            }

            //ReferenceClientNode should never be written, it is for read only purposes

            if (!string.IsNullOrEmpty(id))
            {
                config[TSMOption.Id] = id;
            }
            else
            {
                config.Remove(TSMOption.Id);
            }
        }

        /// <summary>
        /// Compares the serialized text rather than the fields, so ReferenceClientNode and
        /// null-versus-empty differences do not count.
        /// </summary>
        public override bool Equals(object obj)
        {
            TsmConfigModel model = obj as TsmConfigModel;
            if (model == null)
            {
                return false;
            }
            return ToString().Equals(model.ToString()); 
        }

        public override int GetHashCode()
        {
            // Built from the same text as Equals, so models that are equal get the same hash code.
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // The implicit conversion builds this table through Write.
            Hashtable table = (Hashtable) this;
            foreach (DictionaryEntry entry in table)
            {
                // Enum keys print as their names. Example: ClientNode "node1" and HighLevel "hl"
                // give "ClientNode=node1|HighLevel=hl", in the table's enumeration order.
                builder.AppendFormat("{0}={1}|", entry.Key, entry.Value);
            }

            // An empty model yields an empty string.
            if (builder.Length > 0)
            {
                builder.Length -= 1; // remove extra '|' char
            }
            
            return builder.ToString();
        }

        /// <summary>
        /// Reverses ToString: a "|"-separated pair is kept only when it splits on "=" into exactly
        /// two parts and its key names a TSMOption, and other pairs are skipped. The table holds
        /// strings, so IncludeInactive "True" is parsed by TryReadBoolValue and Id is read as text.
        /// </summary>
        public static TsmConfigModel Parse(string config)
        {
            Hashtable table = new Hashtable();
            string[] values = config.Split('|');
            foreach (string pair in values)
            {
                string[] split = pair.Split('=');
                if (!string.IsNullOrEmpty(split[0]) && split.Length == 2)
                {
                    try
                    {
                        // IsDefined matches names case-sensitively, so "clientnode" is skipped.
                        if (Enum.IsDefined(typeof(TSMOption), split[0]))
                        {
                            // Hashtable.Add throws ArgumentException on a repeated key, and the
                            // empty catch turns that into keeping the first occurrence.
                            table.Add(Enum.Parse(typeof(TSMOption), split[0]), split[1]);
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }

            return new TsmConfigModel(table);
        }

        /// <summary>
        /// A null model converts to an empty table instead of throwing.
        /// </summary>
        public static implicit operator Hashtable(TsmConfigModel model)
        {
            if (model == null)
            {
                return new Hashtable();
            }
            return model.ToHashTable();
        }

        #region IEquatable<TsmConfigModel> Members

        /// <summary>
        /// Uses the same text comparison as Equals(object).
        /// </summary>
        public bool Equals(TsmConfigModel other)
        {
            if (other == null)
            {
                return false;
            }

            return ToString().Equals(other.ToString());
        }

        #endregion
    }
}
