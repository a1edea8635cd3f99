using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talderex.Forms
{
    /// <summary>
    /// Simple linked treeView with drag and drop.
    /// </summary>
    public class TreaView
    {
        
        private TreeView leftView { get; set; }
        
        private TreeView rightView { get; set; }

        /// <summary>
        /// Bind two already created TreeView.
        /// </summary>
        /// <param name="tvleft">Left node TreeView.</param>
        /// <param name="tvright">Right node TreeView.</param>
        public void Bind(TreeView tvleft, TreeView tvright) 
        {
            leftView = tvleft;
            leftView.AllowDrop = true;
            leftView.HideSelection = false;
            leftView.ItemDrag += new ItemDragEventHandler(treeView_ItemDrag);
            leftView.DragEnter += new DragEventHandler(treeView_DragEnter);
            leftView.DragDrop += new DragEventHandler(treeView_DragDrop);
            leftView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseDoubleClick);

            rightView = tvright;
            rightView.AllowDrop = true;
            rightView.HideSelection = false;
            rightView.ItemDrag += new ItemDragEventHandler(treeView_ItemDrag);
            rightView.DragEnter += new DragEventHandler(treeView_DragEnter);
            rightView.DragDrop += new DragEventHandler(treeView_DragDrop);
            rightView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseDoubleClick);
        }

        /// <summary>
        /// To move a selected TreeNode from specified TreeView to the other TreeView which is bound with.
        /// </summary>
        /// <param name="node"></param>
        public void Move(TreeNode node)
        {
            if (node == null) return;

            // A node belonging to neither view is sent to the left view.
            drop(node, node.TreeView == leftView ? rightView : leftView);
        }

        /// <summary>
        /// To move whole of childnodes from specified TreeView to the other TreeView which is bound with.
        /// </summary>
        /// <param name="tv"></param>
        public void Move(TreeView tv)
        {
            if (tv != leftView && tv != rightView) throw new ArgumentException();

            TreeView tvRoot = tv == leftView ? rightView : leftView;

            // drop removes the root it moves, so Nodes[0] is always the next root still to move.
            while (tv.Nodes.Count > 0)
            {
                drop(tv.Nodes[0], tvRoot);
            }
        }

        #region Drags & Drops
        /// <summary>
        /// Starts dragging the node.
        /// </summary>
        void treeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            (sender as TreeView).DoDragDrop(e.Item, DragDropEffects.Move);
        }

        /// <summary>
        /// Set the move effect when drag enters.
        /// </summary>
        void treeView_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// Drops the dragged node on the target TreeView.
        /// </summary>
        void treeView_DragDrop(object sender, DragEventArgs e)
        {
            // Drops that carry anything other than a TreeNode are ignored.
            if (!e.Data.GetDataPresent(typeof(TreeNode))) return;

            TreeNode node = e.Data.GetData(typeof(TreeNode)) as TreeNode;

            TreeView tv = sender as TreeView;

            drop(node, tv);
        }

        void treeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            Move(e.Node);
        }
        #endregion

        /// <summary>
        /// Provides node's meaning of drop. indicates what operation will be when a node is dropped on the other TreeView.
        /// </summary>
        /// <param name="node">Node to drag and then drop.</param>
        /// <param name="tvtarget">Bound TreeView which is target to drop.</param>
        /// <returns></returns>
        void drop(TreeNode node, TreeView tvtarget)
        {
            // Dropping inside the same view does nothing.
            if (node.TreeView == tvtarget) return; //Only drag and drop between the two TreeView controls is accepted.

            // Old parent, saved before the node leaves, so ancestors left empty can be pruned
            // afterwards.
            TreeNode pnodeRef = node.Parent;

            List<TreeNode> nodes = new List<TreeNode>();

            do
            {
                // Builds the path from root to node; for A/B/C the list holds A, B, C.
                nodes.Insert(0, node); node = node.Parent;
            }
            while (node != null);

            TreeNodeCollection tvNodes = tvtarget.Nodes;

            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode tvnode = null;

                foreach (TreeNode treeNode in tvNodes)
                {
                    if (treeNode.Text == nodes[i].Text)
                    {
                        tvnode = treeNode; 
                        break;
                    }
                }

                // First missing level: the remaining ancestors are created as text-only copies,
                // then the real node itself is moved under them.
                if (tvnode == null)
                {
                    TreeNodeCollection tvnodes = tvNodes;

                    int j;
                    for (j = i; j < nodes.Count - 1; j++)
                    {
                        node = new TreeNode();

                        node.Text = nodes[j].Text; //nodes are matched by Text.

                        int ni = tvnodes.Add(node);

                        tvnodes = tvnodes[ni].Nodes;
                    }

                    node = nodes[j];

                    // Removed before Add, because a TreeNode can have only one parent.
                    node.Remove();

                    tvnodes.Add(node);

                    break;
                }
                else if (i == nodes.Count - 1) 
                {
                    move(nodes[i].Nodes, tvnode.Nodes);
                    nodes[i].Remove();
                }
                else
                {
                    tvNodes = tvnode.Nodes;
                }
            }

            // Walks up from the old parent, removing every ancestor that has no descendants left;
            // a parent still holding other children stays.
            for(TreeNode parent = pnodeRef; parent != null; parent = pnodeRef)
            {
                pnodeRef = parent.Parent;
                if (parent.GetNodeCount(true) == 0)
                {
                    parent.Remove(); // remove parents left empty.
                }
            }
        }

        /// <summary>
        /// Move nodes from TreeNodeCollection collfrom to the other TreeNodeCollection collto.
        /// </summary>
        /// <param name="collfrom"></param>
        /// <param name="collto"></param>
        void move(TreeNodeCollection collfrom, TreeNodeCollection collto)
        {
            // Each pass removes collfrom[0] from collfrom, so the loop ends once all of them are
            // moved or merged.
            while (collfrom.Count > 0)
            {
                TreeNode node0 = collfrom[0]; // all treenode will be removed in the following scope.

                TreeNode fnode = contains(collto, node0);

                if (fnode == null)
                {
                    node0.Remove();
                    collto.Add(node0);
                }
                else
                {
                    // A same-text node already exists, so the subtree is merged into it
                    // recursively rather than duplicated.
                    move(node0.Nodes, fnode.Nodes);
                    node0.Remove();
                }
            }
        }
        /// <summary>
        /// Check if node exists in TreeNodeCollection by its Text value.
        /// </summary>
        /// <returns></returns>
        TreeNode contains(TreeNodeCollection coll, TreeNode node)
        {
            // Returns the first node whose Text matches; duplicate Texts in the target are never
            // told apart.
            foreach (TreeNode node0 in coll)
            {
                if (node0.Text == node.Text)
                    return node0;
            }
            return null;
        }
    }
}
