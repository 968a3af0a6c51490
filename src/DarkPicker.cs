/*
 * A flat button that acts as a drop-down list. Each click builds a fresh context menu of Items
 * under the button, and picking an entry sets SelectedIndex, which updates the caption and raises
 * SelectedIndexChanged. Closed menus are disposed later through the message loop, and any still
 * held are disposed with the button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace WormWorld {
 public sealed class DarkPicker : Button {
  public readonly List<object> Items=new List<object>();
  private int selected=-1;
  private ContextMenuStrip currentMenu;
  private readonly List<ContextMenuStrip> retiredMenus=new List<ContextMenuStrip>();
  public event EventHandler SelectedIndexChanged;
  /// <summary>
  /// Throws outside 0..Count-1, so the initial -1 can never be set again. Setting the current index
  /// raises no event.
  /// </summary>
  public int SelectedIndex{get{return selected;}set{if(value<0||value>=Items.Count)throw new ArgumentOutOfRangeException("value");if(value==selected)return;selected=value;Text=Convert.ToString(Items[selected])+" ▾";EventHandler h=SelectedIndexChanged;if(h!=null)h(this,EventArgs.Empty);}}
  public object SelectedItem{get{return selected<0||selected>=Items.Count?null:Items[selected];}}
  public DarkPicker(){FlatStyle=FlatStyle.Flat;TextAlign=ContentAlignment.MiddleLeft;Padding=new Padding(5,0,0,0);Cursor=Cursors.Hand;}
  /// <summary>
  /// The previous menu is closed first. index is copied on each iteration so each item's handler
  /// selects its own entry. The menu opens at the button's lower-left corner.
  /// </summary>
  protected override void OnClick(EventArgs e){base.OnClick(e);if(IsDisposed||!Enabled)return;if(currentMenu!=null&&!currentMenu.IsDisposed)currentMenu.Close();ContextMenuStrip menu=new ContextMenuStrip{BackColor=BackColor,ForeColor=ForeColor,Font=Font};currentMenu=menu;for(int i=0;i<Items.Count;i++){int index=i;ToolStripMenuItem item=new ToolStripMenuItem(Convert.ToString(Items[i])){Checked=i==selected,BackColor=BackColor,ForeColor=ForeColor};item.Click+=(s,a)=>{if(!IsDisposed)SelectedIndex=index;};menu.Items.Add(item);}menu.Closed+=(s,a)=>RetireMenu(menu);menu.Show(this,new Point(0,Height));}
  /// <summary>
  /// Disposal is posted with BeginInvoke so it runs after the Closed handler returns rather than
  /// inside it. The list stops a menu from being retired twice, and it lets Dispose free menus
  /// whose posted action never ran. Without a handle, or if posting fails, the menu is disposed at
  /// once.
  /// </summary>
  private void RetireMenu(ContextMenuStrip menu){if(menu.IsDisposed||retiredMenus.Contains(menu))return;retiredMenus.Add(menu);Action retire=()=>{retiredMenus.Remove(menu);if(ReferenceEquals(currentMenu,menu))currentMenu=null;if(!menu.IsDisposed)menu.Dispose();};if(!IsDisposed&&IsHandleCreated){try{BeginInvoke(retire);}catch(InvalidOperationException){retire();}}else retire();}
  protected override void Dispose(bool disposing){if(disposing){if(currentMenu!=null&&!currentMenu.IsDisposed)currentMenu.Dispose();currentMenu=null;foreach(ContextMenuStrip m in retiredMenus.ToArray())if(!m.IsDisposed)m.Dispose();retiredMenus.Clear();}base.Dispose(disposing);}
 }
}
