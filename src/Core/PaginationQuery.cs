/*
 * Skip and take counts for paging, clamped when set so that Skip is never below 0 and Take is
 * never below -1.
 */
namespace NationalInstruments.Skyline.DataStore.Core
{
    public class PaginationQuery
    {
        public const int DefaultTake = -1;
        public const int DefaultSkip = 0;

        private int _skip = DefaultSkip;
        private int _take = DefaultTake;

        public PaginationQuery()
        {
        }

        public PaginationQuery(int skip)
        {
            Skip = skip;
        }

        public PaginationQuery(int skip, int take)
        {
            Skip = skip;
            Take = take;
        }

        public int Skip
        {
            get => _skip;
            // Negative skips become 0, e.g. new PaginationQuery(-3) has Skip 0.
            protected set => _skip = value < DefaultSkip ? DefaultSkip : value;
        }

        public int Take
        {
            get => _take;
            // Values below -1 are raised to -1, e.g. a take of -5 gives -1; values of 0 and above
            // are kept as given.
            protected set => _take = value < DefaultTake ? DefaultTake : value;
        }
    }
}
