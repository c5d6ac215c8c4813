/*
 * Returned by the void harvester: a reader with zero columns and no rows, so executing its element
 * produces no data.
 */
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Void
{
    /// <summary>
    /// Reader that returns no rows
    /// </summary>
    public class VoidReader : HarvesterReader
    {
        public override int FieldCount
        {
            get { return 0; }
        }

        public override bool Read()
        {
            return false;
        }

        public override object GetValue(int i)
        {
            return null;
        }

        /// <summary>
        /// Leaves the array untouched and reports zero values copied.
        /// </summary>
        public override int GetValues(object[] values)
        {
            return 0;
        }

        public override void Dispose()
        {
        }
    }
}
