/*
 * Tests the statement workbook export, the party CSV export and the saved-agents store by writing
 * real files into a per-test temp folder and reading them back with ClosedXML or raw bytes. xUnit
 * builds the class anew for each test case, so every case gets its own folder, deleted recursively
 * in Dispose. The saved-agents tests run inside WithAppData, which redirects XDG_CONFIG_HOME so
 * the store's user-folder paths resolve under that temp folder, and restores the variable
 * afterwards.
 */
using System.Text;
using Xunit;
using ClosedXML.Excel;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

// Some tests point the process's data folder (an environment variable) at a temp folder, so the
// test classes run one after another rather than side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvidenceStamper.Tests;

public sealed class StatementAndPartyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("es-statement-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // 15 rows exceed the template's 13 data rows (rows are added); 3 leave rows to remove.
    // An empty document title keeps the template's own title.
    [Theory]
    [InlineData(15, "証拠説明書（1）", "証拠説明書（1）")]
    [InlineData(3, "", "証拠説明書")]
    public void StatementXlsx_FillsCoverAndRows(int count, string documentTitle, string expectedTitle)
    {
        // Numbers 1 to 3 each get a different non-copy proof type and every later number is Copy;
        // only rows 2 and 3 carry a note, so row 3 checks a proof type and a note landing in the
        // same cell.
        var rows = Enumerable.Range(1, count).Select(n => new EvidenceStatementRow
        {
            Number = $"甲第{n}号証",
            Title = $"文書{n}",
            ProofType = n switch
            {
                1 => EvidenceProofType.ElectronicRecord,
                2 => EvidenceProofType.OriginalDocument,
                3 => EvidenceProofType.PaperDigitized,
                _ => EvidenceProofType.Copy,
            },
            CreatedDate = $"R6.1.{n}",
            Author = $"作成者{n}",
            Purpose = $"趣旨{n}",
            Note = n is 2 or 3 ? $"備考{n}" : "",
        }).ToList();
        var header = new EvidenceStatementExportService.Header(
            "東京地方裁判所\u3000令和6年（ワ）第123号", documentTitle, "令和6年7月22日", "原告\u3000代理人弁護士", "山田太郎");
        var path = Path.Combine(_dir, "statement.xlsx");

        EvidenceStatementExportService.BuildXlsx(header, rows, path);

        using var wb = new XLWorkbook(path);
        // Both workbook properties must come out blank; the null-coalescing lets null and empty
        // pass alike.
        Assert.Equal("", wb.Properties.Author ?? "");
        Assert.Equal("", wb.Properties.LastModifiedBy ?? "");
        var ws = wb.Worksheet(1);
        Assert.Equal(header.CaseCaption, ws.Cell("A3").GetString());
        Assert.Equal(expectedTitle, ws.Cell("A5").GetString());
        Assert.Equal("令和6年7月22日", ws.Cell("F6").GetString());
        Assert.Equal("原告\u3000代理人弁護士", ws.Cell("D8").GetString());
        Assert.Equal("山田太郎", ws.Cell("F8").GetString());
        // Column F is skipped here and in the data rows; the note header and notes sit in column
        // G.
        Assert.Equal(["号証", "標目", "作成年月日", "作成者", "立証趣旨", "備考"],
            new[] { "A11", "B11", "C11", "D11", "E11", "G11" }.Select(a => ws.Cell(a).GetString()));

        // The proof type goes into the title (原本/写し) or the note (電磁的記録/紙を電子化).
        string[] titles = ["文書1", "文書2（原本）", "文書3"];
        // Row 3 traced: PaperDigitized puts 紙を電子化 into the note, then a newline, then the row's
        // own note 備考3.
        string[] notes = ["電磁的記録", "備考2", "紙を電子化\n備考3"];
        for (var i = 0; i < count; i++)
        {
            var n = i + 1;
            // Data starts at row 12, directly under the header row 11, so 15 rows fill rows 12 to
            // 26.
            var r = 12 + i;
            Assert.Equal($"甲第{n}号証", ws.Cell(r, 1).GetString());
            Assert.Equal(i < 3 ? titles[i] : $"文書{n}（写し）", ws.Cell(r, 2).GetString());
            Assert.Equal($"R6.1.{n}", ws.Cell(r, 3).GetString());
            Assert.Equal($"作成者{n}", ws.Cell(r, 4).GetString());
            Assert.Equal($"趣旨{n}", ws.Cell(r, 5).GetString());
            Assert.Equal(i < 3 ? notes[i] : "", ws.Cell(r, 7).GetString());
        }

        // The last row is still a bordered table row, and nothing of the table follows it.
        var last = 12 + count - 1;
        Assert.Equal(XLBorderStyleValues.Thin, ws.Cell(last, 1).Style.Border.BottomBorder);
        // With 3 rows the last is row 14; LastRowUsed equal to it shows the template's spare rows
        // are gone, not left empty below.
        Assert.Equal(last, ws.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public void PartyCsv_WritesQuotedUtf8WithBom()
    {
        var parties = new[]
        {
            new PartyEntry { Title = "原告", Name = "山田太郎", Address1 = "東京都千代田区1-1", CorporateNumber = "123" },
            new PartyEntry(), // blank: skipped, and numbering has no gap
            new PartyEntry
            {
                Category = PartyCategoryOptions.Agent, Side = PartySideOptions.Respondent,
                Title = "被告代理人弁護士", Name = "鈴木\"一郎\"", PostalCode = "100-0001",
            },
        };

        var path = PartyCsvExportService.Export(parties, Path.Combine(_dir, "out"));

        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // A header line plus two parties: the blank entry produces no line.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("\"セクション名\",\"当事者等分類\",\"当事者等種別\",\"当事者等肩書\",\"氏名･法人名\",\"住所1\"", lines[0]);
        Assert.EndsWith("\"就業場所住所2\",\"法人番号\"", lines[0]);
        // Worked row: 6 filled fields, 2 empty, 14 more empty, then 法人番号 gives 23 fields; the
        // defaults yield 01 for both category and side.
        Assert.Equal(
            "\"1\",\"01\",\"01\",\"原告\",\"山田太郎\",\"東京都千代田区1-1\",\"\",\"\"," + string.Concat(Enumerable.Repeat("\"\",", 14)) + "\"123\"",
            lines[1]);
        // The third entry is numbered 2 because the blank one is skipped, and the quotes inside
        // the name are doubled.
        Assert.StartsWith("\"2\",\"02\",\"02\",\"被告代理人弁護士\",\"鈴木\"\"一郎\"\"\",\"\",\"\",\"100-0001\",", lines[2]);
        // Splitting on the quote-comma-quote separator must give 23 pieces on every line, header
        // included.
        Assert.All(lines, l => Assert.Equal(23, l.Split("\",\"").Length));
    }

    [Fact]
    public void SavedAgents_SaveAndLoadBack_FromTheUserFolder()
    {
        WithAppData(home =>
        {
            // Before anything is saved in the current folder, the previous folder's file is read.
            var previous = Path.Combine(home, "EvidenceStamperX", SavedAgentsStore.FileName);
            Assert.True(SavedAgentsStore.Save([new PartyEntry { Name = "旧代理人" }], previous, false));
            Assert.Equal(previous, SavedAgentsStore.ReadPath);
            Assert.Equal("旧代理人", Assert.Single(SavedAgentsStore.Load(SavedAgentsStore.ReadPath, out _)).Name);

            PartyEntry[] agents =
            [
                new() { Category = PartyCategoryOptions.Agent, Title = "代理人弁護士", Name = "山田太郎" },
                new() { Category = PartyCategoryOptions.Agent, Title = "代理人弁護士", Name = "鈴木花子", Email = "s@example.jp" },
            ];
            Assert.True(SavedAgentsStore.Save(agents, SavedAgentsStore.FilePath, false));

            // Once the current folder holds a file, ReadPath switches to it.
            Assert.Equal(Path.Combine(home, "EvidenceStamper", SavedAgentsStore.FileName), SavedAgentsStore.ReadPath);
            var loaded = SavedAgentsStore.Load(SavedAgentsStore.ReadPath, out var unreadable);
            Assert.False(unreadable);
            // Id is compared too, so it must survive the save and load.
            Assert.Equal(agents.Select(a => (a.Id, a.Name, a.Email, a.Category)), loaded.Select(a => (a.Id, a.Name, a.Email, a.Category)));
        });
    }

    // Broken JSON and the JSON literal null are both unreadable; saving then keeps the old file aside.
    [Theory]
    [InlineData("[{\"Name\": \"山田")]
    [InlineData("null")]
    public void SavedAgents_UnreadableFile_IsReportedAndKeptAside(string content)
    {
        WithAppData(home =>
        {
            var path = SavedAgentsStore.FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The bad content is placed straight at the current path, where Load will read it.
            File.WriteAllText(path, content);

            Assert.Empty(SavedAgentsStore.Load(SavedAgentsStore.ReadPath, out var unreadable));
            Assert.True(unreadable);

            // Passing unreadable as true makes Save first copy the old file aside under a 読めなかった分
            // name, which the next line finds and checks byte for byte.
            Assert.True(SavedAgentsStore.Save([new PartyEntry { Name = "山田太郎" }], path, unreadable));
            var kept = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "saved_agents.読めなかった分-*.json"));
            Assert.Equal(content, File.ReadAllText(kept));
            Assert.Equal("山田太郎", Assert.Single(SavedAgentsStore.Load(path, out unreadable)).Name);
            Assert.False(unreadable);
        });
    }

    /// <summary>
    /// Points the OS application data folder (XDG_CONFIG_HOME on Linux) at a temp folder while
    /// <paramref name="body"/> runs.
    /// </summary>
    private void WithAppData(Action<string> body)
    {
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var home = Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            // Confirms the redirect took effect before any store path is built from the
            // application data folder.
            Assert.Equal(home, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            body(home);
        }
        finally
        {
            // Restored in finally so a failing body can't leak the temp path into later tests; a
            // null value removes the variable if it was unset before.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
        }
    }
}
