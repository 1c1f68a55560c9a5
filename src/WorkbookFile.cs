using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Globalization;

namespace CameraArchive
{
    /// <summary>
    /// Reads and writes simple spreadsheet workbooks.
    /// </summary>
    internal static class WorkbookFile
    {
        private static XmlDocument LoadXml(ZipArchive archive, string entryName)
        {
            ZipArchiveEntry entry = archive.GetEntry(entryName);

            if (entry == null || entry.Length > 67108864)
            {
                throw new Exception(Resources.Messages.pu());
            }

            XmlDocument document = new XmlDocument() { XmlResolver = null };

            using (System.IO.Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 67108864
            }))
            {
                document.Load(reader);
            }

            return document;
        }

        /// <summary>
        /// Gets the headers for the bulk upload template.
        /// </summary>
        internal static readonly string[] Headers = new string[]
        {
            Resources.Messages.qa(), Resources.Messages.qB(), Resources.Messages.Ej(), Resources.Messages.Cd(), Resources.Messages.qb(), Resources.Messages.qC(), Resources.Messages.qc(), Resources.Messages.qD(), Resources.Messages.qd()
        };

        /// <summary>
        /// Parses the bulk upload template content into row data.
        /// </summary>
        internal static List<string[]> ReadRows(byte[] content)
        {
            if (content.Length > 16777216)
            {
                throw new Exception(Resources.Messages.pV());
            }

            using (MemoryStream stream = new MemoryStream(content))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // check uncompressed sizes to prevent zip bombs
                if (archive.Entries.Count > 256 || archive.Entries.Sum(entry => entry.Length) > 0x4000000)
                {
                    throw new Exception(Resources.Messages.pv());
                }

                // parse the Excel XML files (after decompression)
                XmlDocument workbook = LoadXml(archive, Resources.Messages.pW());
                XmlNode sheetNode = workbook.SelectSingleNode(Resources.Messages.pw()) ?? workbook.SelectSingleNode(Resources.Messages.pX());
                if (sheetNode == null) throw new Exception(Resources.Messages.px());

                var relationId = sheetNode.Attributes.Cast<XmlAttribute>().Where(attribute => attribute.LocalName == Resources.Messages.aZ()).Select(attribute => attribute.Value).FirstOrDefault();
                XmlDocument relationships = LoadXml(archive, Resources.Messages.pY());
                XmlNode relationNode = relationships.SelectSingleNode(Resources.Messages.py() + relationId + Resources.Messages.eI());

                if (relationNode == null) throw new Exception(Resources.Messages.pZ());

                string target = relationNode.Attributes[Resources.Messages.pz()].Value;
                string sheetPath = target.StartsWith(Resources.Messages.BZ()) ? target.TrimStart('/') : Resources.Messages.QA() + target;

                // make sure the sheet path doesn't break out of the workbook folder
                if (sheetPath.Contains(Resources.Messages.Mg()) || !sheetPath.StartsWith(Resources.Messages.QA()))
                {
                    throw new Exception(Resources.Messages.Qa());
                }

                var sharedStrings = new List<string>();

                if (archive.GetEntry(Resources.Messages.QB()) != null)
                {
                    foreach (XmlNode stringItem in LoadXml(archive, Resources.Messages.QB()).SelectNodes(Resources.Messages.Qb()))
                    {
                        sharedStrings.Add(string.Join(Resources.Messages.B(), stringItem.SelectNodes(Resources.Messages.QC()).Cast<XmlNode>().Select(node => node.InnerText)));
                    }
                }

                // parse the sheet file
                XmlDocument sheet = LoadXml(archive, sheetPath);

                // read the data into a list
                List<string[]> rows = new List<string[]>();

                foreach (XmlNode rowNode in sheet.SelectNodes(Resources.Messages.Qc()))
                {
                    string[] values = new string[9];
                    bool hasContent = false; // detects if there's anything other than whitespace in the whole row

                    foreach (XmlNode cell in rowNode.ChildNodes)
                    {
                        string reference = cell.Attributes[Resources.Messages.pN()] == null ? Resources.Messages.B() : cell.Attributes[Resources.Messages.pN()].Value;
                        int column = 0;

                        foreach (var letter in reference.TakeWhile(char.IsLetter))
                        {
                            // 26-based series in case they end up with 3 letters
                            column = (column * 26) + (char.ToUpperInvariant(letter) - 64); // A = 1, B = 2, etc
                        }

                        if (column < 1 || column > 9) // skip columns outside A to I
                        {
                            continue;
                        }

                        if (cell.SelectSingleNode(Resources.Messages.QD()) != null)
                        {
                            throw new Exception(Resources.Messages.Qd() + rowNode.Attributes[Resources.Messages.pN()].Value + Resources.Messages.ov());
                        }

                        string type = cell.Attributes[Resources.Messages.QE()] == null ? Resources.Messages.B() : cell.Attributes[Resources.Messages.QE()].Value;
                        string text = type == Resources.Messages.Qe() ? string.Join(Resources.Messages.B(), cell.SelectNodes(Resources.Messages.QC()).Cast<XmlNode>().Select(node => node.InnerText)) : (cell.SelectSingleNode(Resources.Messages.QF()) ?? cell).InnerText;

                        if (type == Resources.Messages.Qf())
                        {
                            int index;

                            if (!int.TryParse(text, out index) || index < 0 || index >= sharedStrings.Count)
                            {
                                throw new Exception(Resources.Messages.QG());
                            }

                            text = sharedStrings[index];
                        }

                        if (column == 3 && rows.Count > 0 && text != Resources.Messages.B() && (type == Resources.Messages.B() || type == Resources.Messages.Qg()))
                        {
                            throw new Exception(Resources.Messages.QH() + rowNode.Attributes[Resources.Messages.pN()].Value + Resources.Messages.ov());
                        }

                        if (column >= 8)
                        {
                            double number;

                            if ((type == Resources.Messages.B() || type == Resources.Messages.Qg()) && text != Resources.Messages.B() && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                            {
                                text = DateTime.FromOADate(number).ToString(Resources.Messages.Bp());
                            }
                        }

                        values[column - 1] = text.Trim();
                        hasContent |= text.Trim() != Resources.Messages.B();
                    }

                    if (hasContent)
                    {
                        for (int i = 0; i < 9; i++)
                        {
                            values[i] = values[i] ?? Resources.Messages.B();
                        }

                        rows.Add(values);

                        if (rows.Count > 50000 + 1)
                        {
                            throw new Exception(Resources.Messages.Qh());
                        }
                    }
                }

                if (rows.Count < 1 || !rows[0].Select(header => header.Replace(Resources.Messages.bp(), Resources.Messages.B()).ToLowerInvariant()).SequenceEqual(Headers.Select(header => header.Replace(Resources.Messages.bp(), Resources.Messages.B()).ToLowerInvariant())))
                {
                    throw new Exception(Resources.Messages.QI());
                }

                rows.RemoveAt(0);

                if (rows.Count == 0)
                {
                    throw new Exception(Resources.Messages.Qi());
                }

                return rows;
            }
        }

        private static void WriteEntry(ZipArchive archive, string name, string content)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// Builds a workbook from the given rows.
        /// </summary>
        internal static byte[] CreateWorkbook(IEnumerable<string[]> rows)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    // add the static files
                    WriteEntry(archive, Resources.Messages.QJ(), Resources.Messages.Qj());
                    WriteEntry(archive, Resources.Messages.QK(), Resources.Messages.Qk());
                    WriteEntry(archive, Resources.Messages.pW(), Resources.Messages.QL());
                    WriteEntry(archive, Resources.Messages.pY(), Resources.Messages.Ql());
                    WriteEntry(archive, Resources.Messages.QM(), Resources.Messages.Qm());

                    // build the data
                    StringBuilder data = new StringBuilder();

                    using (XmlWriter writer = XmlWriter.Create(data, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    {
                        writer.WriteStartElement(Resources.Messages.QN(), Resources.Messages.Qn());

                        // add style #0
                        writer.WriteStartElement(Resources.Messages.QO());
                        writer.WriteStartElement(Resources.Messages.Qo());
                        writer.WriteAttributeString(Resources.Messages.QP(), Resources.Messages.Gi());
                        writer.WriteStartElement(Resources.Messages.Qp());
                        writer.WriteAttributeString(Resources.Messages.QQ(), Resources.Messages.Gh());
                        writer.WriteAttributeString(Resources.Messages.Qq(), Resources.Messages.QR());
                        writer.WriteAttributeString(Resources.Messages.dK(), Resources.Messages.Qr());
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();

                        // add styles #1-#9
                        writer.WriteStartElement(Resources.Messages.QS());

                        for (int style = 1; style <= 9; style++)
                        {
                            writer.WriteStartElement(Resources.Messages.Qs());
                            writer.WriteAttributeString(Resources.Messages.QT(), style.ToString());
                            writer.WriteAttributeString(Resources.Messages.Qt(), style.ToString());
                            writer.WriteAttributeString(Resources.Messages.QU(), style < 8 ? (style == 2 || style == 6 ? Resources.Messages.QV() : Resources.Messages.Qu()) : Resources.Messages.Qv());
                            writer.WriteAttributeString(Resources.Messages.QW(), Resources.Messages.Gh());
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();

                        // write the data
                        writer.WriteStartElement(Resources.Messages.Qw());
                        int rowNumber = 0;

                        foreach (string[] row in new[] { Headers }.Concat(rows))
                        {
                            rowNumber++;

                            writer.WriteStartElement(Resources.Messages.QX());
                            writer.WriteAttributeString(Resources.Messages.pN(), rowNumber.ToString());

                            for (int column = 0; column < 9; column++)
                            {
                                writer.WriteStartElement(Resources.Messages.Qx());
                                writer.WriteAttributeString(Resources.Messages.pN(), ((char)(65 + column)).ToString() + rowNumber);
                                writer.WriteAttributeString(Resources.Messages.QE(), Resources.Messages.Qe());
                                writer.WriteStartElement(Resources.Messages.QY());

                                writer.WriteElementString(Resources.Messages.QE(), row[column] ?? Resources.Messages.B());

                                writer.WriteEndElement();
                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();

                        writer.WriteStartElement(Resources.Messages.Qy());
                        writer.WriteAttributeString(Resources.Messages.QZ(), Resources.Messages.Qz() + Math.Max(1, rowNumber));
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    WriteEntry(archive, Resources.Messages.qA(), data.ToString());
                }

                return stream.ToArray();
            }
        }
    }
}
