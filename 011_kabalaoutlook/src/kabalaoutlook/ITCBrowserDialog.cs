using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;

namespace kabalaoutlook
{
    /// <summary>
    /// Picks people or groups: a tree of the cloud nodes under roots (display paths, the space's
    /// name first), each folder listed from the server when opened, a node shown by its nickname.
    /// With mutilSelect the ticked nodes are taken, else the selected one; selectDir alone takes
    /// folders only, selectFile alone files only, else any node. After OK getSpacePaths gives the
    /// space paths taken, without those already in selected. path (the folder of the caller) and
    /// the last two flags are not used.
    /// </summary>
    class ITCBrowserDialog : Form
    {
        private TreeView tree = new TreeView();
        private ArrayList selected;
        private bool mutilSelect;
        private bool selectDir;
        private bool selectFile;
        private List<object> spacePaths = new List<object>();

        public ITCBrowserDialog(String title, String path, String[] roots, ArrayList selected, bool mutilSelect, bool selectDir, bool selectFile, bool b4, bool b5)
        {
            this.selected = selected;
            this.mutilSelect = mutilSelect;
            this.selectDir = selectDir;
            this.selectFile = selectFile;
            Text = title;
            Width = 400;
            Height = 500;
            StartPosition = FormStartPosition.CenterScreen;
            tree.Dock = DockStyle.Fill;
            tree.CheckBoxes = mutilSelect;
            tree.BeforeExpand += tree_BeforeExpand;
            Controls.Add(tree);

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.FlowDirection = FlowDirection.RightToLeft;
            bar.Dock = DockStyle.Bottom;
            bar.Height = 35;
            Controls.Add(bar);
            Button cancel = new Button();
            cancel.Text = commons.KLanguage.getValue("k.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(cancel);
            Button ok = new Button();
            ok.Text = commons.KLanguage.getValue("k.ok");
            ok.Click += ok_Click;
            bar.Controls.Add(ok);
            CancelButton = cancel;

            foreach (String root in roots)
            {
                addNode(tree.Nodes, KabalaSession.parseSpathOfShowPath(root), root, true);
            }
        }

        public List<object> getSpacePaths()
        {
            return spacePaths;
        }

        private void addNode(TreeNodeCollection nodes, String spath, String text, bool isdir)
        {
            TreeNode node = nodes.Add(spath, text);
            node.Tag = isdir;
            if (isdir)
            {
                // placeholder, so the folder can be opened
                node.Nodes.Add("");
            }
        }

        private void tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            e.Node.Nodes.Clear();
            List<Spacenode> children = KabalaSpace.listdir(e.Node.Name, true, true, false);
            if (children == null)
            {
                return;
            }
            foreach (Spacenode child in children)
            {
                String nickname = child.extend == null ? null : child.extend.nickname;
                addNode(e.Node.Nodes, child.path, string.IsNullOrEmpty(nickname) ? KFileTools.getName(child.path) : nickname, !child.isfile);
            }
        }

        private void ok_Click(object sender, EventArgs e)
        {
            List<TreeNode> nodes = new List<TreeNode>();
            if (mutilSelect)
            {
                addChecked(tree.Nodes, nodes);
            }
            else if (tree.SelectedNode != null)
            {
                nodes.Add(tree.SelectedNode);
            }
            foreach (TreeNode node in nodes)
            {
                bool isdir = true.Equals(node.Tag);
                if (selectDir != selectFile && isdir != selectDir)
                {
                    continue;
                }
                if (!selected.Contains(node.Name))
                {
                    spacePaths.Add(node.Name);
                }
            }
            DialogResult = DialogResult.OK;
        }

        private void addChecked(TreeNodeCollection nodes, List<TreeNode> list)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Checked)
                {
                    list.Add(node);
                }
                addChecked(node.Nodes, list);
            }
        }
    }
}
