/*
 * Wraps one ValueAccessor as a DataGrid row; its texts are computed from the accessor on every
 * read and raise no change notifications.
 */
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System.ComponentModel;
using System.Text;

namespace QUANETIX.Controls
{
    public class TableRow
    {
        public TableRow(QUANETIX.Objects.ValueAccessor accessor)
        {
            this.Accessor = accessor;
        }

        public QUANETIX.Objects.ValueAccessor Accessor;

        public int RowIndex { get; set; }

        [Bindable(true)]
        public string Description { get { return Accessor.ReadableName; } }

        [Bindable(true)]
        public string StrValue { get { return Accessor.GetString(null,false); } }

        [Bindable(true)]
        public string Unit { get { return Accessor.unit(Accessor.obj); } }

        [Bindable(true)]
        public double RowFontSize { get; set; } = 50.0;

        /// <summary>
        /// '-' for read-only rows, '*' once an edit has been opened, otherwise empty.
        /// </summary>
        [Bindable(true)]
        public string Changed { get; set; } = "";

    }
}
