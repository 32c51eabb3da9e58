namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Base class of the runtime text template TelnotoEmailReceipt: collects the text it writes.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.TextTemplating", "10.0.0.0")]
    public class TelnotoEmailReceiptBase
    {
        private StringBuilder generationEnvironmentField;

        /// <summary>
        /// The text written so far; set to null to start again.
        /// </summary>
        protected StringBuilder GenerationEnvironment
        {
            get { return generationEnvironmentField ?? (generationEnvironmentField = new StringBuilder()); }
            set { generationEnvironmentField = value; }
        }

        public void Write(string textToAppend)
        {
            if (!string.IsNullOrEmpty(textToAppend))
                GenerationEnvironment.Append(textToAppend);
        }

        public void WriteLine(string format, params object[] args)
        {
            GenerationEnvironment.AppendLine(string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }
}
