/// <summary>
/// Implementers expose metadata that can be both read and replaced.
/// </summary>
public interface IMeta
{
    MetaData metaData
    {
        get;
        set;
    }
}
