/*
 * Immutable text item holding res, a label and tags; ToString prefixes a resource string to res.
 */
using ResourceLoader;

internal struct TaggedText
{
    private readonly string res;
    private readonly string values;
    private readonly string[] args;

    public TaggedText(string res, string values, string[] args)
    {
        this.res = res;
        this.values = values;
        this.args = args;
    }

    private string Value => res;

    public string GetLabel() => values;

    public string[] GetTags() => args;

    /// <summary>
    /// A default TaggedText has null res, so this returns the prefix alone.
    /// </summary>
    public override string ToString() => StringResources.GetString(16580) + Value;
}
