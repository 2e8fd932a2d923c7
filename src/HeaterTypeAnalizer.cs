/*
 * Builds a two-level lookup, from a first byte key to a second byte key to a HeaterType, out of a
 * comma-separated text file whose lines each hold two numbers and a heater type name. Lines that
 * don't fit are skipped rather than failing the load. Returns false on an empty or missing path or
 * on any exception while reading.
 */
using RTCommunicatorBase;
using System.Collections.Generic;
using System.IO;

namespace RTCommunicatorTLV
{
    internal class HeaterTypeAnalizer
    {
        //FilePath  format: csv
        public static bool Analize(string filePath, out Dictionary<byte, Dictionary<byte, HeaterType>> types)
        {
            // The out value must be set before the early returns; on a thrown exception it may
            // instead hold a partly filled table.
            types = null;

            if (string.IsNullOrEmpty(filePath)) return false;
            if (!File.Exists(filePath)) return false;

            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    types = new Dictionary<byte, Dictionary<byte, HeaterType>>();

                    string line;//Format:  [byte][byte][string]

                    while ((line = reader.ReadLine()) != null)
                    {
                        // No quoting or trimming: byte.TryParse accepts surrounding spaces, but
                        // the name is matched exactly, so "1,2,GaseLine " with a trailing space
                        // maps to Unknown.
                        string[] fields = line.Split(',');

                        // A header such as "Mini8,Channel,Type" has three fields and is skipped
                        // only later, when its keys fail to parse.
                        if (fields.Length != 3) continue;

                        byte key1;
                        // Keys outside 0–255, such as "256" or "-1", make the line skip.
                        if (!byte.TryParse(fields[0], out key1)) continue;
                        byte key2;
                        if (!byte.TryParse(fields[1], out key2)) continue;

                        #region Get Value HeaterType

                        var type = HeaterType.Unknown;

                        // Case-sensitive: "gaseline" gives Unknown.
                        switch (fields[2])
                        {
                            case "GaseLine":
                                type = HeaterType.GaseLine;
                                break;
                            case "ForeLine":
                                type = HeaterType.ForeLine;
                                break;
                            default:
                                type = HeaterType.Unknown;
                                break;
                        }

                        #endregion

                        Dictionary<byte, HeaterType> typeDictionary;
                        if (!types.TryGetValue(key1, out typeDictionary) || typeDictionary == null)
                        {
                            typeDictionary = new Dictionary<byte, HeaterType>();
                            types[key1] = typeDictionary;
                        }

                        // Duplicates overwrite: "1,2,GaseLine" followed by "1,2,ForeLine" leaves
                        // ForeLine.
                        typeDictionary[key2] = type;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
