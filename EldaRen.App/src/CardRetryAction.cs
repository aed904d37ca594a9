namespace EldaRen.App;

/// <summary>Kart okuyucu hatasında kullanıcının seçimi.</summary>
public enum CardRetryAction
{
    /// <summary>
    /// Close dismisses the prompt, Retry reads the card again, CancelDocument abandons the
    /// document.
    /// </summary>
    Close,
    Retry,
    CancelDocument,
}
