/*
 * Writes party entries to a timestamped CSV. It creates the folder, writes the Headers row, then
 * writes one fully quoted row for each non-blank entry, numbered from 1 in input order, and
 * returns the file path. Headers and the WriteField sequence in the loop list the same 23 fields
 * in the same order, so a column added to one must be added to the other.
 */
namespace EvidenceStamper.Core.Services;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using EvidenceStamper.Core.Models;

/// <summary>
/// PartyEntry 一覧を当事者情報CSVへ書き出す。
/// 空欄の行は飛ばし、残りに1始まりの連番を振る。
/// </summary>
public static class PartyCsvExportService
{
    /// <summary>
    /// 当事者情報CSVのヘッダー行（スペック記載の22項目、先頭に連番列を1本足す）。
    /// </summary>
    private static readonly string[] Headers =
    [
        "セクション名",
        "当事者等分類",
        "当事者等種別",
        "当事者等肩書",
        "氏名･法人名",
        "住所1",
        "住所2",
        "郵便番号",
        "電話番号",
        "FAX番号",
        "Emailアドレス",
        "代表者名",
        "代表資格",
        "送達場所届出郵便番号",
        "送達場所届出住所1",
        "送達場所届出住所2",
        "送達場所届出電話番号",
        "送達場所届出FAX番号",
        "送達場所届出受取人",
        "就業場所郵便番号",
        "就業場所住所1",
        "就業場所住所2",
        "法人番号",
    ];

    /// <summary>
    /// <paramref name="parties"/> を outputFolder 直下の `当事者情報_yyyyMMddHHmmss.csv`
    /// へ書き出し、書き出したパスを返す。完全に空欄の行（IsBlank）は飛ばし、
    /// 残りに先頭から1始まりの連番を振る。
    /// </summary>
    public static string Export(IEnumerable<PartyEntry> parties, string outputFolder)
    {
        // Also creates any missing parent folders; an existing folder is left as it is.
        Directory.CreateDirectory(outputFolder);

        // The name has one-second resolution. Two exports to the same folder within one second get
        // the same path, and the later one overwrites the earlier because the writer opens with
        // append set to false.
        string fileName = $"当事者情報_{DateTime.Now:yyyyMMddHHmmss}.csv";
        string outputPath = Path.Combine(outputFolder, fileName);

        // RFC 4180・ダブルクォート囲み（CRLF行末は CsvHelper の既定どおり）。
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            ShouldQuote = _ => true,
        };

        // UTF8Encoding(true) writes a byte order mark at the start of the file. The CsvWriter is
        // declared after the writer, so it is disposed first and flushes its buffer before the
        // stream closes.
        using var writer = new StreamWriter(outputPath, false, new System.Text.UTF8Encoding(true));
        using var csv = new CsvWriter(writer, config);

        foreach (string header in Headers)
        {
            csv.WriteField(header);
        }

        csv.NextRecord();

        // Counts written rows only: for entries A, blank, B the rows get 1 and 2, with no gap for
        // the skipped entry.
        int index = 1;
        foreach (PartyEntry party in parties.Where(p => !p.IsBlank()))
        {
            // Invariant culture keeps the number free of locale-specific formatting.
            csv.WriteField(index.ToString(CultureInfo.InvariantCulture));
            csv.WriteField(PartyCategoryOptions.ToCsvCode(party.Category));
            csv.WriteField(PartySideOptions.ToCsvCode(party.Side));
            csv.WriteField(party.Title);
            csv.WriteField(party.Name);
            csv.WriteField(party.Address1);
            csv.WriteField(party.Address2);
            csv.WriteField(party.PostalCode);
            csv.WriteField(party.PhoneNumber);
            csv.WriteField(party.FaxNumber);
            csv.WriteField(party.Email);
            csv.WriteField(party.RepresentativeName);
            csv.WriteField(party.RepresentativeTitle);
            csv.WriteField(party.ServiceAddressPostalCode);
            csv.WriteField(party.ServiceAddress1);
            csv.WriteField(party.ServiceAddress2);
            csv.WriteField(party.ServiceAddressPhoneNumber);
            csv.WriteField(party.ServiceAddressFaxNumber);
            csv.WriteField(party.ServiceAddressRecipient);
            csv.WriteField(party.WorkplacePostalCode);
            csv.WriteField(party.WorkplaceAddress1);
            csv.WriteField(party.WorkplaceAddress2);
            csv.WriteField(party.CorporateNumber);
            csv.NextRecord();
            index++;
        }

        return outputPath;
    }
}
