namespace DiskWise.Core
{
    /// <summary>How a clean-up card is carried out.</summary>
    public enum CleanupKind
    {
        /// <summary>The card's Paths go to the Recycle Bin.</summary>
        RecyclePaths,
        /// <summary>The Recycle Bin itself is emptied.</summary>
        EmptyRecycleBin,
    }
}
