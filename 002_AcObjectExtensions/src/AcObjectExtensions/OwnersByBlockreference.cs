namespace AcObjectExtensions
{
    using System.Collections.Generic;

    /// <summary>Je Blockreferenz ein OwnerByBlockreference (Block, Referenz, Besitzer).</summary>
    public class OwnersByBlockreference : List<OwnerByBlockreference>
    {
    }
}
