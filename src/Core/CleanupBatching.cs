/*
 * Splits an ordered path list into batches of at most 100 paths and 24000 characters. Each path
 * costs its length plus one separator, and each batch reserves one more character for a final
 * terminator.
 */
namespace DiskWise.Core
{
    public static class CleanupBatching
    {
        public const int MaxPathCount = 100;
        public const int MaxCharacterCount = 24000;

        public static List<List<string>> CreateBatches(IEnumerable<string> paths)
        {
            var batches = new List<List<string>>();
            var current = new List<string>();
            var currentCharacterCount = 1; // Space for one trailing NUL.

            foreach (var path in paths)
            {
                // Preserve order and reserve one character per path for its
                // separator / terminator.
                var pathCost = path.Length + 1;

                // A batch is only flushed when it already holds a path, so a single path longer
                // than the cap still gets a batch of its own. For example, 100 ten-character paths
                // cost 1101 characters, and the 101st path starts a new batch.
                if (current.Count > 0 &&
                    (current.Count >= MaxPathCount || currentCharacterCount + pathCost > MaxCharacterCount))
                {
                    batches.Add(current);
                    current = [];
                    currentCharacterCount = 1;
                }

                current.Add(path);
                currentCharacterCount += pathCost;
            }

            if (current.Count > 0) batches.Add(current);
            return batches;
        }
    }
}
