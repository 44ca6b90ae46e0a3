/*
 * Holds one undo snapshot: a base bitmap together with the list of shapes drawn over it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    internal class EditState
    {
        public Bitmap Base;
        public List<Shape> Shapes;
    }
}
