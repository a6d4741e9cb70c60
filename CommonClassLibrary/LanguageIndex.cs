/*
 * Maps eleven interface text names to fixed integer positions, for example Save to 52 and Share to
 * 162.
 */
namespace CommonClassLibrary
{
    /// <summary>
    /// 语言文件中各文字所在的行号
    /// </summary>
    public enum LanguageIndex
    {
        MarkName = 46,
        MarkDescription = 48,
        Save = 52,
        Cancel = 53,
        Delete = 88,
        Edit = 107,
        MarkWidth = 122,
        MarkHeight = 123,
        MarkArea = 124,
        Confirm = 161,
        Share = 162
    }
}
