/*
 * Names the node a selection is about, with the modifier keys held. The one-argument form records
 * Keys.None.
 */
using System;
using System.Windows.Forms;

namespace VallaVio.Shared.Controls
{
  internal class NodeSelectEventArgs: EventArgs
  {
    public NodeSelectEventArgs(PineappleTreeNode node): this(node, Keys.None)
    {
    }

    public NodeSelectEventArgs(PineappleTreeNode node, Keys modifiers)
    {
      Node=node;
      Modifiers=modifiers;
    }

    public PineappleTreeNode Node { get; }

    public Keys Modifiers { get; }
  }
}
