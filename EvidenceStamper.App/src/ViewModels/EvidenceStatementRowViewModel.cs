/*
 * Exposes one EvidenceStatementRow for editing in a list. Each setter skips unchanged values,
 * writes into Data, and raises notifications for itself and for the output values that Data
 * computes. The proof-type combo box binds to a shared static list of options, which is mapped to
 * and from the enum value stored in Data.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// 一覧の1行分の画面用データです。
/// </summary>
public sealed class EvidenceStatementRowViewModel : ObservableObject
{
    /// <summary>
    /// 証明種類コンボボックスの選択肢一覧です。
    /// </summary>
    public static IReadOnlyList<ProofTypeOption> ProofTypeOptions { get; } =
    [
        new(EvidenceProofType.ElectronicRecord, "電磁的記録"),
        new(EvidenceProofType.OriginalDocument, "原本"),
        new(EvidenceProofType.Copy, "写し"),
        new(EvidenceProofType.PaperDigitized, "紙を電子化"),
    ];

    /// <summary>
    /// Starts from a new, empty EvidenceStatementRow that this view model then owns through Data.
    /// </summary>
    public EvidenceStatementRowViewModel()
        : this(new EvidenceStatementRow())
    {
    }

    public EvidenceStatementRowViewModel(EvidenceStatementRow data)
    {
        Data = data;
    }

    /// <summary>
    /// この行の元になるデータです。
    /// </summary>
    public EvidenceStatementRow Data { get; }

    /// <summary>
    /// 番号です。
    /// </summary>
    public string Number
    {
        get => Data.Number;
        set
        {
            if (Data.Number == value) return;
            Data.Number = value;
            OnPropertyChanged();
        }
    }

    /// <summary>ユーザーが入力する文書名です（<see cref="Data"/>を直接更新します）。</summary>
    public string Title
    {
        get => Data.Title;
        set
        {
            if (Data.Title == value) return;
            Data.Title = value;
            OnPropertyChanged();
            // The output title is computed by Data and not stored here, so it must be re-read
            // after the title changes.
            OnPropertyChanged(nameof(TitleForOutput));
        }
    }

    public EvidenceProofType ProofType
    {
        get => Data.ProofType;
        set
        {
            if (Data.ProofType == value) return;
            Data.ProofType = value;
            OnPropertyChanged();
            // The selected option is derived from ProofType, so the combo box has to re-read it.
            // The output title and note are also raised because this setter treats both as
            // depending on the proof type.
            OnPropertyChanged(nameof(SelectedProofTypeOption));
            OnPropertyChanged(nameof(TitleForOutput));
            OnPropertyChanged(nameof(NoteForOutput));
        }
    }

    /// <summary>コンボボックスで選ばれている証明種類の選択肢です。</summary>
    public ProofTypeOption SelectedProofTypeOption
    {
        // ProofType must be one of the four values in ProofTypeOptions. Any other enum value makes
        // First throw InvalidOperationException.
        get => ProofTypeOptions.First(o => o.Value == ProofType);
        set => ProofType = value.Value;
    }

    public string CreatedDate
    {
        get => Data.CreatedDate;
        set
        {
            if (Data.CreatedDate == value) return;
            Data.CreatedDate = value;
            OnPropertyChanged();
        }
    }

    public string Author
    {
        get => Data.Author;
        set
        {
            if (Data.Author == value) return;
            Data.Author = value;
            OnPropertyChanged();
        }
    }

    public string Purpose
    {
        get => Data.Purpose;
        set
        {
            if (Data.Purpose == value) return;
            Data.Purpose = value;
            OnPropertyChanged();
        }
    }

    public string Note
    {
        get => Data.Note;
        set
        {
            if (Data.Note == value) return;
            Data.Note = value;
            OnPropertyChanged();
            // Only the output note depends on Note, so the output title is not raised here.
            OnPropertyChanged(nameof(NoteForOutput));
        }
    }

    /// <summary>出力に使う標題です。</summary>
    public string TitleForOutput => Data.TitleForOutput;

    /// <summary>出力に使う備考です。</summary>
    public string NoteForOutput => Data.NoteForOutput;
}
