using System.Drawing;

namespace PasscodeGen
{
    /// <summary>
    /// Editor rendering values for a row: font style, height, font name,
    /// font size and alignment.
    /// </summary>
    public class EditorRowProperties
    {
        /// <summary>
        /// Each property is a plain auto-property, so an unset Style is FontStyle.Regular and an
        /// unset Height is 0.
        /// </summary>
        public FontStyle Style { get; set; }
        public float Height { get; set; }
        public string FontName { get; set; } = "Segoe UI";
        public float FontSize { get; set; } = 10f;
        public StringAlignment Alignment { get; set; } = StringAlignment.Center;
    }

    /// <summary>
    /// Per-row parameter-editor metadata: which parameter-type template to
    /// render against, and what to pre-fill in the parameter field.
    /// </summary>
    public class ParameterRowMetadata
    {
        /// <summary>
        /// Type defaults to 0 and InitialValue to an empty string, so a row built without setting
        /// either still has a non-null pre-fill.
        /// </summary>
        public int Type { get; set; }
        public string InitialValue { get; set; } = "";
    }
}
