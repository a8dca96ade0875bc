using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Decoy file bodies: a small but valid .xlsx or .docx (OOXML zip) or .pdf holding made-up ledger
/// lines, in the language and period of the decoy names. The figures derive from the agentId and
/// extension, so each machine's decoys differ. Other extensions get the same lines as text.
/// </summary>
public static class CanaryTemplates
{
    /// <summary>
    /// Every relationship part this class writes uses this namespace, and each holds exactly one
    /// relationship.
    /// </summary>
    private const string Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string OfficeRels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// The same agentId and extension always give the same bytes, since every figure comes from the
    /// hash below.
    /// </summary>
    public static byte[] GetTemplate(string extension, string agentId)
    {
        // The seed is 32 bytes. Rows read seed[0..11] for accounts and byte pairs up to offset 23
        // for amounts, so twelve rows stay inside the hash.
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes(agentId + "|" + extension));
        // Year and quarter depend on agentId alone, so the title row is the same for every
        // extension on one machine.
        var (year, quarter) = CanaryNameGenerator.DeriveYearQuarter(agentId);
        // Twelve data rows plus the prepended title give 13 rows. Accounts fall in 4000..5785,
        // where byte 255 gives 5785. A pair read as 1000 gives 1000 * 13 / 10.0 = 1300.00, and
        // invariant culture keeps '.' as the separator.
        var rows = Enumerable.Range(0, 12)
            .Select(i => (Account: $"Cont {4000 + seed[i] * 7}",
                Amount: (BitConverter.ToUInt16(seed, i * 2) * 13 / 10.0).ToString("F2", CultureInfo.InvariantCulture)))
            .Prepend((Account: $"Situatie financiara Q{quarter} {year}", Amount: "Suma (RON)"))
            .ToList();

        // Lower-casing makes ".XLSX" and ".xlsx" produce the same body. Cells use inline strings,
        // so the workbook needs no shared-strings part.
        return extension.ToLowerInvariant() switch
        {
            ".xlsx" => Zip(
                ("[Content_Types].xml", ContentTypes(("/xl/workbook.xml", "spreadsheetml.sheet.main"), ("/xl/worksheets/sheet1.xml", "spreadsheetml.worksheet"))),
                ("_rels/.rels", Relationships("officeDocument", "xl/workbook.xml")),
                ("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{OfficeRels}\"><sheets><sheet name=\"Q{quarter}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", Relationships("worksheet", "worksheets/sheet1.xml")),
                ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(rows.Select((r, i) => $"<row r=\"{i + 1}\"><c r=\"A{i + 1}\" t=\"inlineStr\"><is><t>{r.Account}</t></is></c><c r=\"B{i + 1}\" t=\"inlineStr\"><is><t>{r.Amount}</t></is></c></row>"))
                    + "</sheetData></worksheet>")),
            ".docx" => Zip(
                ("[Content_Types].xml", ContentTypes(("/word/document.xml", "wordprocessingml.document.main"))),
                ("_rels/.rels", Relationships("officeDocument", "word/document.xml")),
                ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(rows.Select(r => $"<w:p><w:r><w:t xml:space=\"preserve\">{r.Account}    {r.Amount}</w:t></w:r></w:p>"))
                    + "</w:body></w:document>")),
            ".pdf" => Pdf(rows.Select(r => $"{r.Account}    {r.Amount}")),
            _ => Encoding.UTF8.GetBytes(string.Join("\r\n", rows.Select(r => $"{r.Account};{r.Amount}"))),
        };
    }

    /// <summary>
    /// The defaults type every .rels and .xml part. Each override names one main part, and Type is
    /// the suffix that follows "officedocument.".
    /// </summary>
    private static string ContentTypes(params (string Part, string Type)[] overrides) =>
        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        + string.Concat(overrides.Select(o => $"<Override PartName=\"{o.Part}\" ContentType=\"application/vnd.openxmlformats-officedocument.{o.Type}+xml\"/>"))
        + "</Types>";

    /// <summary>
    /// The Id is always rId1, and the workbook's sheet element refers to that same id.
    /// </summary>
    private static string Relationships(string type, string target) =>
        $"<Relationships xmlns=\"{Rels}\"><Relationship Id=\"rId1\" Type=\"{OfficeRels}/{type}\" Target=\"{target}\"/></Relationships>";

    private static byte[] Zip(params (string Name, string Xml)[] parts)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms readable after the archive closes. The archive must be disposed
        // before ToArray, because the zip central directory is written on dispose.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, xml) in parts)
            {
                // In Create mode only one entry may be open at a time, so each writer is disposed
                // before the next CreateEntry. Leaving out the BOM matches the UTF-8 declaration.
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml);
            }
        }
        return ms.ToArray();
    }

    /// <summary>One-page PDF 1.4 with Helvetica text; the xref offsets are byte offsets of the ASCII body.</summary>
    private static byte[] Pdf(IEnumerable<string> lines)
    {
        // Lines step down 18 points from y=760, so the 13 rows end at 760 - 12 * 18 = 544, inside
        // the 792-point page.
        var text = string.Join("\n", lines.Select((l, i) => $"BT /F1 11 Tf 72 {760 - i * 18} Td ({l}) Tj ET"));
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Each offset is taken before the "n 0 obj" header, which is where an xref entry must
            // point.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = sb.Length;
        // Entry 0 is the free-list head with generation 65535, so Size is objects.Length + 1 = 6.
        sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // ASCII gives one byte per char, so the sb.Length offsets and text.Length equal byte
        // counts.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
