/*
 * Prefixes each line written to a TextWriter with two spaces per indent level, so level 3 gives
 * six spaces. The prefix is rebuilt only in SetIndentLevel, and the format overload formats its
 * text before indenting.
 */
using System.IO;

public sealed class IndentedWriter
{
    public IndentedWriter(TextWriter writer)
    {
        this._writer = writer;
    }

    public int GetIndentLevel()
    {
        return this._indentLevel;
    }

    public void SetIndentLevel(int level)
    {
        this._indentLevel = level;
        this._indent = new string(' ', this._indentLevel * 2);
    }

    public void WriteLine(string text)
    {
        this._writer.Write(this._indent);
        this._writer.WriteLine(text);
    }

    public void WriteLine(string format, object[] args)
    {
        this.WriteLine(string.Format(format, args));
    }

    private TextWriter _writer;

    private int _indentLevel;

    private string _indent;
}
