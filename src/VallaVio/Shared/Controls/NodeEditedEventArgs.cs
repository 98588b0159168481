/*
 * Carries an edited node and its new text. A handler may change Text or set Cancel.
 */
using System;

namespace VallaVio.Shared.Controls
{
  internal class NodeEditedEventArgs: EventArgs
  {
    public NodeEditedEventArgs(PineappleTreeNode node, string text)
    {
      Node=node;
      Text=text;
    }

    public PineappleTreeNode Node { get; }

    public string Text { get; set; }

    public bool Cancel { get; set; }
  }
}
