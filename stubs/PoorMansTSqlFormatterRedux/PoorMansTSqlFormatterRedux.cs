// Stand-in for the PoorMansTSqlFormatterRedux library, which NuGet does not serve here.
// It holds only the members SqlFmt calls; Format throws NotSupportedException, and SqlFmt.Format
// then formats with its own FormatSimple.
namespace PoorMansTSqlFormatterRedux.Formatters
{
    public class TSqlStandardFormatterOptions
    {
        public string IndentString { get; set; } = "\t";
        public int SpacesPerTab { get; set; } = 4;
        public bool ExpandCommaLists { get; set; }
        public bool TrailingCommas { get; set; }
        public bool ExpandBooleanExpressions { get; set; }
        public bool ExpandCaseStatements { get; set; }
        public bool UppercaseKeywords { get; set; }
        public bool KeywordStandardization { get; set; }
    }

    public class TSqlStandardFormatter
    {
        public TSqlStandardFormatter(TSqlStandardFormatterOptions options) { Options = options; }
        public TSqlStandardFormatterOptions Options { get; }
    }
}

namespace PoorMansTSqlFormatterRedux
{
    public class SqlFormattingManager
    {
        public SqlFormattingManager(Formatters.TSqlStandardFormatter formatter) { Formatter = formatter; }
        public Formatters.TSqlStandardFormatter Formatter { get; }

        public string Format(string inputSql) =>
            throw new NotSupportedException("The PoorMansTSqlFormatterRedux library is not available in this build.");
    }
}
