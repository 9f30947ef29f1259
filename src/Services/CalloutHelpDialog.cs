/*
 * Two internal enums: three callout kinds (info, tip, warning) and three paragraph styles (body,
 * intro, sign).
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PasscodeGen.Constants;

namespace PasscodeGen.Services
{
    internal enum CalloutKind
    {
        Info,
        Tip,
        Warning
    }
    
    internal enum ParagraphStyle
    {
        Body,
        Intro,
        Sign
    }
}
