using System;
using System.Windows.Forms;

namespace VallaVio.Shared.Controls
{
  internal class NodeDragEventArgs: EventArgs
  {
    /// <summary>
    /// Drag over or drop: the effect starts as the one the drag already has
    /// </summary>
    public NodeDragEventArgs(DragEventArgs dragArgs, PineappleTreeNode data, PineappleTreeNode node, NodeDropPosition position)
    {
      DragArgs=dragArgs;
      Data=data;
      Node=node;
      Position=position;
      Effect=dragArgs.Effect;
    }

    /// <summary>
    /// Drag start: no drag begins unless a handler sets the effect
    /// </summary>
    public NodeDragEventArgs(PineappleTreeNode node)
    {
      Node=node;
      Effect=DragDropEffects.None;
    }

    public DragEventArgs DragArgs { get; }

    /// <summary>
    /// The dragged node, when the data is one
    /// </summary>
    public PineappleTreeNode Data { get; }

    public PineappleTreeNode Node { get; }

    public NodeDropPosition Position { get; }

    public DragDropEffects Effect { get; set; }
  }
}
