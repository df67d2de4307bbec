/*
 * Shows a folder picker: one tab for each session space that passes the optional root filter, each
 * tab holding a TreeView whose root is that space's path. Directory contents load lazily. Each
 * directory node gets a placeholder child so it can expand, and expanding replaces the children
 * through addLoad, which calls KabalaSpace.listdir. Every node's Name holds its full path; callers
 * read the result through getDialogResult (selected path) and getDialogCheckboxs (checked paths).
 * The last directory loaded is saved to an XML file under the user's work folder. On Load and on
 * each tab switch the tree walks down from its root to reopen that directory. A right-click menu
 * creates, renames or deletes at the selected node.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.components
{
	/// <summary>
	/// Description of MyTreeControl.
	/// </summary>
	public class MyTreeControl : UserControl
	{
		/// <summary>
		/// Pages are added to tabControl in the same loop iteration that adds their tree to
		/// listTreeView, so SelectedIndex doubles as an index into listTreeView.
		/// </summary>
		private TabControl tabControl = new TabControl();
		private ContextMenuStrip contextMenu = new ContextMenuStrip();
		
		
		/// <summary>
		/// b_SelectFile makes addLoad list files as well as folders, b_MutilSelect turns on
		/// checkboxes, and b_ContextMenu enables the right-click menu.
		/// </summary>
		private bool b_SelectFile = false;
		private bool b_MutilSelect = false;
		private bool b_ContextMenu = false;
		
		private List<TreeView> listTreeView = new List<TreeView>();
		
		/// <summary>
		/// Paths of checked nodes, kept by TreeView_AfterCheck without duplicates and returned by
		/// getDialogCheckboxs.
		/// </summary>
		private List<string> selectPathList = new List<string>();
		
		private ToolStripMenuItem share_menuItem_newdir;
        private ToolStripMenuItem share_menuItem_rename;
		private IContainer components;
        private ImageList imageList1;
		private ContextMenuStrip public_contextMenu;
		/// <summary>
		/// Saved path to reopen; cleared once a tree has walked to it, so it is applied only once.
		/// </summary>
		private string lastOpenPath = "";
		/// <summary>
		/// Runs only the designer setup: no tabs or trees are built, so Load finds nothing to fill.
		/// </summary>
		public MyTreeControl()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// When space is null or empty every listed space gets a tab; otherwise only spaces whose
		/// spaceroot equals it.
		/// </summary>
		public MyTreeControl(bool hasSelectFile,bool hasMutilSelect,bool hasContextMenu,string space)
		{
			this.b_ContextMenu = hasContextMenu;
			this.b_SelectFile = hasSelectFile;
			this.b_MutilSelect = hasMutilSelect;
			// Must run before the loop, which hands imageList1 (created here) to each tree.
			InitializeComponent();
			tabControl.Dock = DockStyle.Fill;			
			tabControl.BackColor = Color.Black;
			
			tabControl.Margin = new Padding(0,0,0,0);
		    this.Controls.Add(tabControl);
			
			
		    // Read before any tree is filled; the trees load their roots in MyTreeControl_Load.
		    string path = getLastOpenPath();
		    this.lastOpenPath = path;
		    
			List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.SHOWONDIALOG);
			for (int i =0;i<spaces.Count;i++) {
				
				if (space==null || space.Length<=0 || space.Equals(spaces[i].spaceroot)) {
					
				
				TabPage page = new TabPage();
								
				TreeView treeView = new TreeView();
				treeView.Dock = DockStyle.Fill;
				
				treeView.Margin = new Padding(0,2,0,2);
				
				treeView.ImageList = this.imageList1;
				page.Controls.Add(treeView);
								
				TreeNode rootNode = new TreeNode();
				rootNode.Text=spaces[i].spacename;
				// Index 61 is the "fold.png" key in imageList1.
				rootNode.ImageIndex = 61;
				Font font = new Font(treeView.Font.FontFamily,12);
				treeView.Font = font;
				
				
				// All node paths below start with this root path, which the reopen logic uses as a
				// prefix test.
				rootNode.Name=KStringTools.ParsePath(spaces[i].spaceroot);
				rootNode.ImageIndex = 61;
				rootNode.SelectedImageIndex = 61;
				
				
				// Every node carries an "isDir" flag in its Tag dictionary, true for folders and
				// false for files.
				Dictionary<string,object> data =  new Dictionary<string, object>();
				data.Add("isDir",true);
				rootNode.Tag =data;
				treeView.Nodes.Add(rootNode);
				

				treeView.CheckBoxes=b_MutilSelect;
				treeView.ItemHeight = 24;
				treeView.NodeMouseClick+=TreeView_NodeMouseClick;
				treeView.AfterCheck+=TreeView_AfterCheck;
				
			    
				treeView.AfterExpand+=new TreeViewEventHandler(TreeView_AfterExpand);
				// BeforeExpand is where a directory's real children are listed.
				treeView.BeforeExpand+=new TreeViewCancelEventHandler(TreeView_BeforeExpand);
				treeView.BeforeCollapse+=new TreeViewCancelEventHandler(TreeView_BeforeCollapse);
				
				treeView.AfterCollapse+=new TreeViewEventHandler(TreeView_AfterCollapse);
				
				treeView.Show();
				
				page.Text = rootNode.Text;
				page.Dock = DockStyle.Fill;
				
				page.Margin = new Padding(0,0,0,0);
				tabControl.TabPages.Add(page);
				
				listTreeView.Add(treeView);
				}
			}
			// Switching tabs retries reopening the saved path in the tree that becomes visible.
			this.tabControl.SelectedIndexChanged += new EventHandler(this.tabControl_SelectedIndexChanged);
			
			this.b_SelectFile = hasSelectFile;
			this.b_MutilSelect = hasMutilSelect;
			this.b_ContextMenu = hasContextMenu;
						
			
			// All three menu commands act on the node returned by getSelectNode.
			ToolStripItem createDirItem = new ToolStripMenuItem();
			createDirItem.Name ="newdir";
			createDirItem.Text="新建文件夹";			
			createDirItem.Click += new EventHandler(this.Item_newdir_Click);
			contextMenu.Items.Add(createDirItem);
			
			ToolStripItem renameItem = new ToolStripMenuItem();
			renameItem.Name ="renname";
			renameItem.Text="重命名";
			renameItem.Click += new EventHandler(this.Item_rename_Click);
			contextMenu.Items.Add(renameItem);
			
			ToolStripSeparator deletesep =new ToolStripSeparator();
			contextMenu.Items.Add(deletesep);
			
			ToolStripItem deleteItem = new ToolStripMenuItem();
			deleteItem.Name ="delete";
			deleteItem.Text="删除";
			deleteItem.Click += new EventHandler(this.Item_delete_Click);
			contextMenu.Items.Add(deleteItem);
			
			
		}
		
		
		/// <summary>
		/// Saves path as the last opened directory, except when it is a space root, so loading a
		/// root never replaces a deeper saved path. It is called from addLoad, so every directory
		/// load updates the file. Errors are logged, not thrown.
		/// </summary>
		void setLastOpenPath(string path) {
                    try {
                        foreach (TreeView view in listTreeView) {
                            if (view.Nodes[0].Name.Equals(path)) {
                                return;		
                            }
                        }
                    	
                        String xml = commons.KUserProfile.GetUserWorkSaved() + "/config/path.xml";
                        string parent = KFileTools.getParentPath(xml);
                        
                        if (!KFileTools.isDir(parent)) {
                            KFileTools.createDirs(parent);
                        }
                        
    					KXmlTools.setElement(xml, "/path", path);
					} catch (Exception e)
					{
						KLogs.error(e);
					}
		    }
		
		
		/// <summary>
		/// Same storage as setLastOpenPath, but a root path clears the stored value instead of
		/// being skipped. Collapsing "/s/a/b" stores "/s/a"; collapsing "/s/a" under root "/s"
		/// stores "".
		/// </summary>
		void doUpdateOpenPath(string path) {
                    try {
                        string xml = commons.KUserProfile.GetUserWorkSaved() + "/config/path.xml";
                        string parent = KFileTools.getParentPath(xml);
                        
                        if (!KFileTools.isDir(parent)) {
                            KFileTools.createDirs(parent);
                        }
                        
                        foreach (TreeView view in listTreeView) {
                            if (view.Nodes[0].Name.Equals(path)) {
                            	KXmlTools.setElement(xml, "/path","");
          				        return;		
                            }
                        }
                        
    					KXmlTools.setElement(xml, "/path", path);
					} catch (Exception e)
					{
						KLogs.error(e);
					}
		}
		
		/// <summary>
		/// Returns the stored path, or "" if reading fails.
		/// </summary>
		string getLastOpenPath() {
		    	try
				{
					String xml = commons.KUserProfile.GetUserWorkSaved() + "/config/path.xml";
					String parent = KFileTools.getParentPath(xml);
					
									
                    if (!KFileTools.isDir(parent)) {
                        KFileTools.createDirs(parent);
                    }
					
                    return KXmlTools.getElement(xml, "/path");
				} catch (Exception e)
				{
					KLogs.error(e);
				}
		    	return "";
		    }
		
		/// <summary>
		/// Reopens the saved path if it lies in the newly selected space. With root "/s" and saved
		/// "/s/a/b", child "/s/a" matches the prefix "/s/a/", so it is loaded and expanded, and
		/// openNode then finds "/s/a/b" and expands it.
		/// </summary>
		void tabControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			try {
				if (lastOpenPath!=null && lastOpenPath.Length>0) {
					
					// SelectedIndex is -1 when no tab is selected; the resulting exception is
					// caught and logged below.
					TreeNode rootNode = listTreeView[tabControl.SelectedIndex].Nodes[0];
					String rootPath = rootNode.Name;									
					
					if (lastOpenPath.StartsWith(rootPath)) {
						foreach (TreeNode node in rootNode.Nodes)
						{
							if (lastOpenPath.Equals(node.Name)) {
								addLoad(node, 61);
								node.Expand();
							}else if (lastOpenPath.StartsWith(node.Name+"/")) {
							   
								addLoad(node, 61);
								node.Expand();
								
								openNode(node,lastOpenPath);
							}
						}
						// Cleared only when the prefix matched, so a path from another space waits
						// until its tab is chosen.
						lastOpenPath = "";
					}
				}
			}catch (Exception ex) {
				KLogs.error(ex);
			}
		}
		
		void TreeView_AfterCollapse(object sender, TreeViewEventArgs e)
		{
            e.Node.Collapse();
		    

            // Records the collapsed node's parent as the directory to reopen.
            doUpdateOpenPath(KFileTools.getParentPath(e.Node.Name));
		}
		
		void TreeView_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
		{
			
		}
		
		/// <summary>
		/// Deletes the selected node's path through KabalaSpace.deletes with a one-item list. The
		/// node leaves the tree only when that call returns true.
		/// </summary>
		void Item_delete_Click(object sender, EventArgs e)
		{
		    contextMenu.Hide();
		    if (MessageBox.Show("您确定需要删除该节点吗？","确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) {
		        TreeNode pNode = this.getSelectNode();
		        if (KabalaSpace.deletes(new List<String>(){pNode.Name})) {
		            pNode.Nodes.Clear();
		            pNode.Remove();
                }
		    }
		}
		
		/// <summary>
		/// Nothing happens if the dialog is cancelled, the name is empty or it equals the old name.
		/// On success the node path becomes parent plus the new name, e.g. "/s/a/old" becomes
		/// "/s/a/new".
		/// </summary>
		void Item_rename_Click(object sender, EventArgs e)
		{
		   TreeNode selectNode = this.getSelectNode();
			String oldname = selectNode.Text;
			
			MyInputDialog dialog = new MyInputDialog("重命名","请输入新名称：",oldname);
			DialogResult result = dialog.ShowDialog();
            
			String i_name = dialog.Value;
            
			if (result == DialogResult.OK && i_name.Length>0)
			{
			    if (oldname.Equals(i_name)) {
			        return;
			    }
			    
			    try
			    {
			        if (KabalaSpace.rename(selectNode.Name,i_name,null) != null) {
			            selectNode.Name = KFileTools.getParentPath(selectNode.Name)+"/"+i_name;
                        selectNode.Text = i_name;
                        // Shown children still carry the old path: they are listed again under the new one.
                        if (selectNode.IsExpanded) {
                            addLoad(selectNode,61);
                        }
                        MessageBox.Show("重命名成功");				    
			        }
			    }catch(Exception ex) {
			        MessageBox.Show(ex.Message);			        
			    }
			}
			dialog.Dispose();	
		}
		
		/// <summary>
		/// Creates the folder at the selected path plus "/" plus the typed name, e.g. "/s/a" and
		/// "x" give "/s/a/x", then adds it as a child. If the parent was collapsed, Expand fires
		/// BeforeExpand, which reloads the parent's children from listdir.
		/// </summary>
		void Item_newdir_Click(object sender, EventArgs e)
		{
		    MyInputDialog dialog = new MyInputDialog("新建文件夹","请输入文件夹名称：","");
			
			if (dialog.ShowDialog() == DialogResult.OK && dialog.Value.Length>0)
			{
			    TreeNode selectNode = this.getSelectNode();
				try
			    {
			        if (KabalaSpace.mkdir(selectNode.Name+"/"+dialog.Value, null) != null) {
		                Spacenode node = new Spacenode();
			            node.path=selectNode.Name+"/"+dialog.Value;
			            this.addDirNode(selectNode,node,61);
			            if (!selectNode.IsExpanded) {
				            selectNode.Expand();
				        }
                        MessageBox.Show("文件夹创建成功");
			        }
			        
			    }catch(Exception ex) {
			        MessageBox.Show(ex.Message);			        
			    }
			}
			dialog.Dispose();	
		}

		/// <summary>
		/// Fills and expands every tree's root, then reopens the saved path only in the first tree,
		/// the tab shown first; other spaces are handled on tab switch.
		/// </summary>
		void MyTreeControl_Load(object sender, EventArgs e)
		{
			foreach (TreeView treeView in listTreeView) {
				
				addLoad(treeView.Nodes[0],61);
				
				
				treeView.Nodes[0].Expand();				
			}
			
			
			try {
					if (lastOpenPath!=null && lastOpenPath.Length>0) {
						
						TreeNode rootNode = listTreeView[0].Nodes[0];
						String rootPath = rootNode.Name;
						
						if (lastOpenPath.StartsWith(rootPath)) {
							foreach (TreeNode node in rootNode.Nodes)
							{
								
								if (lastOpenPath.Equals(node.Name)) {
									addLoad(node, 61);
									node.Expand();
								}else if (lastOpenPath.StartsWith(node.Name+"/")) {
								   
									addLoad(node, 61);
									node.Expand();
									
									openNode(node,lastOpenPath);
								}
							}
							lastOpenPath = "";
						}
					}
			}catch (Exception ex) {
				KLogs.error(ex);
			}
						
		}
		
		/// <summary>
		/// Recursively expands the children on the way to openPath and stops where no child
		/// matches. Appending "/" before the prefix test keeps "/s/ab" from matching child "/s/a".
		/// </summary>
		public void openNode(TreeNode node,string openPath) {
				
				foreach (TreeNode pnode in node.Nodes)
				{
					if (openPath.Equals(pnode.Name)) {
						addLoad(pnode, 61);
						pnode.Expand();
					}else if (openPath.StartsWith(pnode.Name+"/")) {
					   
						addLoad(pnode, 61);
						pnode.Expand();
						
						openNode(pnode,openPath);
					}
				}
						
		}
		
		void TreeView_AfterExpand(object sender, TreeViewEventArgs e)
		{
			if (!e.Node.IsExpanded) {
				e.Node.Expand();
			}
		}
		
		/// <summary>
		/// Only a collapsed node is reloaded, so each expand lists the directory afresh and
		/// replaces the placeholder or old children.
		/// </summary>
		void TreeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			if (!e.Node.IsExpanded) {
				addLoad(e.Node,61);
			}
		}
		
		void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			
			// The menu opens just below the clicked node's bounds.
			if (e.Button == MouseButtons.Right && this.b_ContextMenu) {
				// A right click selects the node first, since the menu's commands act on the selected node.
				e.Node.TreeView.SelectedNode = e.Node;
				Point point = new Point(e.Node.Bounds.X,e.Node.Bounds.Y+e.Node.Bounds.Height);
				contextMenu.Show(e.Node.TreeView,point);
			}
			
		}
		
		/// <summary>
		/// Records the checked state once the box has changed, by mouse or by key.
		/// </summary>
		void TreeView_AfterCheck(object sender, TreeViewEventArgs e)
		{
			if (e.Node.Checked) {
				// The Contains check keeps a path from being added twice.
				if (!selectPathList.Contains(e.Node.Name)) selectPathList.Add(e.Node.Name);
			}else{
				selectPathList.Remove(e.Node.Name);
			}
		}
		
		/// <summary>
		/// Replaces selNode's children with a fresh listing: first folders, then files when
		/// b_SelectFile is set, each group in listdir's order. If listdir fails or returns null,
		/// the node is left with no children.
		/// </summary>
		private void addLoad(TreeNode selNode,int imageIndex) {
			
		    foreach (TreeNode nf in selNode.Nodes)
			{
			    if (nf!=null) {
			        nf.Remove();
			    }
			}
			selNode.Nodes.Clear();
			
			
			string dirPath = selNode.Name;
			
			// Every directory load, including lazy expands, is saved as the last opened path
			// (space roots excepted).
			setLastOpenPath(dirPath);
			List<Spacenode> lsp = null;
			try
			{
				lsp = KabalaSpace.listdir(dirPath, true, true, true);
			}catch(Exception e) {
				KLogs.error(e);
			}
			if (lsp == null) {
			    return;
			}
			foreach (Spacenode node in lsp)
			{
				if (!node.isfile)
				{
					addDirNode(selNode, node,imageIndex);
				}
			}
			
			
			if (b_SelectFile)
			{
				foreach (Spacenode node in lsp)
				{
					if (node.isfile)
					{
						
						addFileNode(selNode, node);
					}
				}
				
			}
		}
		
		
		/// <summary>
		/// Adds a folder node whose Name is its full path.
		/// </summary>
		private void addDirNode(TreeNode pNode,Spacenode node,Int32 imageIndex)
		{
			string path = node.path;
			TreeNode smallNode = new TreeNode(getshowname(node));
			
			smallNode.Name = path;
			smallNode.ImageIndex = imageIndex;
			smallNode.SelectedImageIndex = imageIndex;
			Dictionary<string,object> data =  new Dictionary<string, object>();
			data.Add("isDir",true);
			smallNode.Tag =data;
			pNode.Nodes.Add(smallNode);
			
			//virtual fold
			TreeNode vNode = new TreeNode("");
			// The placeholder child lets the node show an expand arrow before its contents are
			// known; addLoad removes it on expand.
			vNode.Name = path+"/v_tNode";
			smallNode.Nodes.Add(vNode);
			
		}

		/// <summary>
		/// Picks the file icon by extension. "/s/a/report.pdf" gives ".pdf", trimmed to "pdf", and
		/// the key "pdf.png" is found. A file without an extension gives ".png", which is not a
		/// key, so "file.png" is used.
		/// </summary>
		private void addFileNode(TreeNode pNode,Spacenode node)
		{
			string path = node.path;
			
			string ext = Path.GetExtension(path);
			
			
			TreeNode subNode = new TreeNode(getshowname(node));	
			subNode.Name= path;
			Dictionary<string,object> data =  new Dictionary<string, object>();
			data.Add("isDir",false);
			subNode.Tag =data;
			
			if (ext != null && ext.Length>0) {
			    ext = ext.Substring(1);
			}
			
			if (this.imageList1.Images.Keys.Contains(ext+".png")) {
		        subNode.ImageIndex=this.imageList1.Images.IndexOfKey(ext+".png");
				subNode.SelectedImageIndex=this.imageList1.Images.IndexOfKey(ext+".png");
		    }else{
		        subNode.ImageIndex=this.imageList1.Images.IndexOfKey("file.png");
				subNode.SelectedImageIndex=this.imageList1.Images.IndexOfKey("file.png");
		    }
    
			
			pNode.Nodes.Add(subNode);
			
		}
		
		/// <summary>
		/// Uses the last segment of showpath when it is set and differs from the path's own last
		/// segment. Path "/s/x1" with showpath "/s/Docs" shows "Docs"; otherwise the path's name is
		/// shown.
		/// </summary>
		private string getshowname(Spacenode node) {
				String showpath = node.showpath;
                String name     = KFileTools.getName(node.path);
                
                String showname = "";
                if (showpath!=null && showpath.Length>0) {
                    String sName = KFileTools.getName(node.showpath);
                    if (!sName.Equals(name)) {
                            showname = sName;
                    }
                }
                
                if (showname==null || showname.Length==0) {
                    showname = name;
                }
                return showname; 
		}
		
		public TreeNode getSelectNode() {
			int index = this.tabControl.SelectedIndex;
		    // Returns null when nothing is selected in the current tab's tree.
		    return listTreeView[index].SelectedNode;
		}
		/// <summary>
		/// Path of the selected node in the current tab, or "" when no node or no tab is selected.
		/// </summary>
		public String getDialogResult() {
			try
			{
			    int index = this.tabControl.SelectedIndex;
				return listTreeView[index].SelectedNode.Name;
			}catch(Exception) {
				
			}
			return "";
		}
		
		
		
		public String[] getDialogCheckboxs() {
			
			// Paths appear in the order they were checked, minus any unchecked since.
			return this.selectPathList.ToArray();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Designer generated code
		/// </summary>
		private void InitializeComponent()
		{			
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MyTreeControl));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.public_contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.share_menuItem_newdir = new System.Windows.Forms.ToolStripMenuItem();
            this.share_menuItem_rename = new System.Windows.Forms.ToolStripMenuItem();
            this.public_contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "ai.png");
            this.imageList1.Images.SetKeyName(1, "apk.png");
            this.imageList1.Images.SetKeyName(2, "avi.png");
            this.imageList1.Images.SetKeyName(3, "bmp.png");
            this.imageList1.Images.SetKeyName(4, "catdrawing.png");
            this.imageList1.Images.SetKeyName(5, "catpart.png");
            this.imageList1.Images.SetKeyName(6, "catproduct.png");
            this.imageList1.Images.SetKeyName(7, "cdr.png");
            this.imageList1.Images.SetKeyName(8, "csv.png");
            this.imageList1.Images.SetKeyName(9, "doc.png");
            this.imageList1.Images.SetKeyName(10, "docx.png");
            this.imageList1.Images.SetKeyName(11, "dps.png");
            this.imageList1.Images.SetKeyName(12, "dpt.png");
            this.imageList1.Images.SetKeyName(13, "dwg.png");
            this.imageList1.Images.SetKeyName(14, "eio.png");
            this.imageList1.Images.SetKeyName(15, "eml.png");
            this.imageList1.Images.SetKeyName(16, "et.png");
            this.imageList1.Images.SetKeyName(17, "ett.png");
            this.imageList1.Images.SetKeyName(18, "exb.png");
            this.imageList1.Images.SetKeyName(19, "exe.png");
            this.imageList1.Images.SetKeyName(20, "file.png");
            this.imageList1.Images.SetKeyName(21, "flv.png");
            this.imageList1.Images.SetKeyName(22, "gif.png");
            this.imageList1.Images.SetKeyName(23, "htm.png");
            this.imageList1.Images.SetKeyName(24, "html.png");
            this.imageList1.Images.SetKeyName(25, "jpg.png");
            this.imageList1.Images.SetKeyName(26, "mht.png");
            this.imageList1.Images.SetKeyName(27, "mhtl.png");
            this.imageList1.Images.SetKeyName(28, "mhtml.png");
            this.imageList1.Images.SetKeyName(29, "mid.png");
            this.imageList1.Images.SetKeyName(30, "mp3.png");
            this.imageList1.Images.SetKeyName(31, "mp4.png");
            this.imageList1.Images.SetKeyName(32, "mpeg.png");
            this.imageList1.Images.SetKeyName(33, "msg.png");
            this.imageList1.Images.SetKeyName(34, "msi.png");
            this.imageList1.Images.SetKeyName(35, "odp.png");
            this.imageList1.Images.SetKeyName(36, "ods.png");
            this.imageList1.Images.SetKeyName(37, "odt.png");
            this.imageList1.Images.SetKeyName(38, "pdf.png");
            this.imageList1.Images.SetKeyName(39, "png.png");
            this.imageList1.Images.SetKeyName(40, "pps.png");
            this.imageList1.Images.SetKeyName(41, "ppt.png");
            this.imageList1.Images.SetKeyName(42, "pptx.png");
            this.imageList1.Images.SetKeyName(43, "project_fold.png");
            this.imageList1.Images.SetKeyName(44, "prt.png");
            this.imageList1.Images.SetKeyName(45, "psd.png");
            this.imageList1.Images.SetKeyName(46, "rar.png");
            this.imageList1.Images.SetKeyName(47, "rm.png");
            this.imageList1.Images.SetKeyName(48, "rmvb.png");
            this.imageList1.Images.SetKeyName(49, "rtf.png");
            this.imageList1.Images.SetKeyName(50, "sld.png");
            this.imageList1.Images.SetKeyName(51, "sldprt.png");
            this.imageList1.Images.SetKeyName(52, "swf.png");
            this.imageList1.Images.SetKeyName(53, "tif.png");
            this.imageList1.Images.SetKeyName(54, "txt.png");
            this.imageList1.Images.SetKeyName(55, "url.png");
            this.imageList1.Images.SetKeyName(56, "wav.png");
            this.imageList1.Images.SetKeyName(57, "wma.png");
            this.imageList1.Images.SetKeyName(58, "wmv.png");
            this.imageList1.Images.SetKeyName(59, "wps.png");
            this.imageList1.Images.SetKeyName(60, "wpt.png");
            this.imageList1.Images.SetKeyName(61, "fold.png");
            this.imageList1.Images.SetKeyName(62, "xls.png");
            this.imageList1.Images.SetKeyName(63, "xlsx.png");
            this.imageList1.Images.SetKeyName(64, "zip.png");
            // 
            // public_contextMenu
            // 
            this.public_contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.share_menuItem_newdir,
            this.share_menuItem_rename});
            this.public_contextMenu.Name = "public_contextMenu";
            this.public_contextMenu.Size = new System.Drawing.Size(125, 48);
            // 
            // share_menuItem_newdir
            // 
            this.share_menuItem_newdir.Name = "share_menuItem_newdir";
            this.share_menuItem_newdir.Size = new System.Drawing.Size(124, 22);
            this.share_menuItem_newdir.Text = "新建目录";
            // 
            // share_menuItem_rename
            // 
            this.share_menuItem_rename.Name = "share_menuItem_rename";
            this.share_menuItem_rename.Size = new System.Drawing.Size(124, 22);
            this.share_menuItem_rename.Text = "重命名";
            // 
            // MyTreeControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "MyTreeControl";
            this.Size = new System.Drawing.Size(464, 512);
            this.Load += new System.EventHandler(this.MyTreeControl_Load);
            this.public_contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		
	}
}
