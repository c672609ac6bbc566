/*
 * Holds one evidence statement row as plain strings plus a proof type, and derives two output
 * columns from that type: original and copy are appended to the title, while electronic record and
 * paper-digitized are written at the top of the note.
 */
namespace EvidenceStamper.Core.Models;

/// <summary>
/// 証拠説明書の1行分（号証・標目・作成年月日・作成者・立証趣旨・備考）。
/// </summary>
public sealed class EvidenceStatementRow
{
    public string Number { get; set; } = string.Empty;

    /// <summary>ユーザーが入力する文書名（標目）。</summary>
    public string Title { get; set; } = string.Empty;

    public EvidenceProofType ProofType { get; set; }

    public string CreatedDate { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public string Purpose { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// 標目欄に出す文字列。原本・写しの別は標目に添える（例：「契約書（写し）」）。
    /// </summary>
    public string TitleForOutput => ProofType switch
    {
        EvidenceProofType.OriginalDocument => Title + "（原本）",
        EvidenceProofType.Copy => Title + "（写し）",
        _ => Title,
    };

    /// <summary>
    /// 備考欄に出す文字列。原本・写しのどちらでもない種別（電磁的記録・紙を電子化）は備考の先頭に書く。
    /// </summary>
    public string NoteForOutput
    {
        get
        {
            var kind = ProofType switch
            {
                EvidenceProofType.ElectronicRecord => "電磁的記録",
                EvidenceProofType.PaperDigitized => "紙を電子化",
                _ => null,
            };
            // Other proof types leave the note unchanged; for example, ElectronicRecord with a
            // blank note outputs only 電磁的記録.
            if (kind is null) return Note;
            // The kind and the user's note go on separate lines; the note column wraps.
            return string.IsNullOrWhiteSpace(Note) ? kind : kind + "\n" + Note;
        }
    }
}
