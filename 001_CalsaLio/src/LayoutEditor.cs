/*
 * Provides a panel that edits the ribbon layout: the order of groups, whether the Favorites group
 * is shown, and which tools are favorites, in what order. Lists are filled once from the catalog
 * and saved settings, and every edit stays only in the ListBoxes until Apply. Apply reads group
 * order and favorite order straight from the list contents and passes them to
 * UiLanguage.SetLayout, then refreshes the ribbon. Items are Entry objects, so lists display
 * titles but save command ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
namespace CalsaLio {
    internal sealed class LayoutEditor : StackPanel {
        static string T(string en, string vi) { return UiLanguage.Text(en, vi); }
        public LayoutEditor() {
            var catalog = Plugin.Catalog();
            Children.Add(new TextBlock { Text = T("Group order","Thứ tự các nhóm"), FontSize = 17, FontWeight = FontWeights.SemiBold });
            Children.Add(new TextBlock{ Text=T("Select a group and move it up or down. This changes groups inside BrineRo.","Chọn nhóm rồi di chuyển lên hoặc xuống. Thiết lập áp dụng cho các nhóm trong BrineRo."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,6,0,8)});
            var groups = new ListBox { Height=120 };
            // The group with id "brinero" is left out so it cannot be reordered. The list order at
            // Apply time becomes the saved group order.
            foreach(var g in Plugin.Groups(catalog).Where(g=>Plugin.GroupId(g)!="brinero"))
                groups.Items.Add(new Entry{ Id=Plugin.GroupId(g), Title=UiLanguage.Attribute(g,"title") });
            Children.Add(groups);
            Children.Add(new TextBlock { Text=T("BRINERO controls stay compact at the right end.","Nhóm quản lý BRINERO luôn thu gọn ở cuối bên phải."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,5,0,0) });
            var mover=new WrapPanel(); Children.Add(mover);
            Button(mover,T("Move up","Lên"),()=>Move(groups,-1)); Button(mover,T("Move down","Xuống"),()=>Move(groups,1));
            var show=new CheckBox{Content=T("Show Favorites group","Hiện nhóm Yêu thích"),IsChecked=UiLanguage.ShowFavorites,Margin=new Thickness(0,8,0,12)}; Children.Add(show);
            Children.Add(new TextBlock { Text=T("Favorite tools","Công cụ yêu thích"), FontSize=17, FontWeight=FontWeights.SemiBold });
            Children.Add(new TextBlock{ Text=T("Select an available tool, then add it to Favorites. Use Ctrl or Shift to select multiple tools.","Chọn công cụ có sẵn rồi thêm vào Yêu thích. Dùng Ctrl hoặc Shift để chọn nhiều công cụ."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,6,0,8)});
            var pickerGrid=new Grid{ ColumnDefinitions={ new ColumnDefinition(), new ColumnDefinition() } };
            var available=new ListBox { Height=145, SelectionMode=SelectionMode.Extended, Margin=new Thickness(0,0,8,0)};
            var selected=new ListBox { Height=145, SelectionMode=SelectionMode.Extended };
            // Tools from every panel are included unless their enabled attribute is exactly
            // "false", so a missing attribute counts as enabled. Titles read "group / tool", with
            // line breaks flattened to spaces. Grouping by command keeps only the first
            // occurrence, so a tool listed in two panels appears once.
            var tools=catalog.Elements("panel").SelectMany(g=>g.Elements("tool").Where(t=>(string)t.Attribute("enabled")!="false").Select(t=>new Entry{Id=(string)t.Attribute("command"),Title=UiLanguage.Attribute(g,"title")+" / "+UiLanguage.Attribute(t,"title").Replace('\n',' ')})).GroupBy(t=>t.Id).Select(g=>g.First()).ToList();
            var favoriteIds=UiLanguage.Favorites;
            // Available holds every tool not already a favorite, in catalog order.
            foreach(var e in tools.Where(e=>!favoriteIds.Contains(e.Id))) available.Items.Add(e);
            // Favorites keep their saved order. Saved ids no longer in the catalog are skipped, so
            // the next Apply drops them.
            foreach(var id in favoriteIds){ var e=tools.FirstOrDefault(x=>x.Id==id); if(e!=null) selected.Items.Add(e); }
            var availableBox=new StackPanel(); availableBox.Children.Add(new TextBlock{Text=T("Available tools","Công cụ có sẵn")}); availableBox.Children.Add(available);
            var selectedBox=new StackPanel(); selectedBox.Children.Add(new TextBlock{Text=T("Favorites","Yêu thích")}); selectedBox.Children.Add(selected);
            pickerGrid.Children.Add(availableBox);
            Grid.SetColumn(selectedBox,1); pickerGrid.Children.Add(selectedBox);
            Children.Add(pickerGrid);
            var picker=new WrapPanel(); Children.Add(picker);
            Button(picker,T("Add →","Thêm →"),()=>Transfer(available,selected)); Button(picker,T("← Remove","← Bỏ"),()=>Transfer(selected,available)); Button(picker,T("Move up","Lên"),()=>Move(selected,-1)); Button(picker,T("Move down","Xuống"),()=>Move(selected,1));
            // The status line is created here but added last, so it appears below the Apply
            // button.
            var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
            var action=new WrapPanel(); Children.Add(action);
            Button(action,T("Apply","Áp dụng"),()=>{
                // A null check state counts as unchecked. Any failure while saving or refreshing
                // is shown in the status text instead of propagating out of the click handler.
                try { UiLanguage.SetLayout(show.IsChecked == true, groups.Items.Cast<Entry>().Select(e=>e.Id), selected.Items.Cast<Entry>().Select(e=>e.Id)); Plugin.RefreshLanguage(); status.Text=T("Saved. Ribbon updated.","Đã lưu và cập nhật Ribbon.");}
                catch(Exception ex) { status.Text=ex.Message; }
            },true);
            Children.Add(status);
        }
        /// <summary>
        /// A NaN width lets each button size to its text instead of the theme's fixed width, with
        /// MinWidth as the floor.
        /// </summary>
        static void Button(Panel panel,string title,Action action,bool primary=false){var b=DialogTheme.ActionButton(title,primary);b.Width=double.NaN;b.MinWidth=82;b.Padding=new Thickness(10,4,10,4);b.Margin=new Thickness(0,6,8,0);b.Click+=(a,e)=>action();panel.Children.Add(b);}
        /// <summary>
        /// Only the first selected item moves. For example, with index 0 and direction -1, n
        /// becomes -1 and nothing happens; in a 3-item list, index 2 with +1 gives n=3 and is also
        /// ignored. Reselecting the item lets repeated clicks keep moving it.
        /// </summary>
        static void Move(ListBox list,int direction){int i=list.SelectedIndex, n=i+direction;if(i<0||n<0||n>=list.Items.Count)return;var item=list.Items[i];list.Items.RemoveAt(i);list.Items.Insert(n,item);list.SelectedItem=item;list.ScrollIntoView(item);}
        /// <summary>
        /// Selected items are copied to an array first, because removing items changes
        /// SelectedItems during the loop; moved items go to the end of the target list.
        /// </summary>
        static void Transfer(ListBox from,ListBox to){foreach(var item in from.SelectedItems.Cast<object>().ToArray()){from.Items.Remove(item);to.Items.Add(item);}}
        /// <summary>
        /// ListBox shows ToString, so the title is displayed while Id is what gets saved.
        /// </summary>
        sealed class Entry{internal string Id;internal string Title;public override string ToString(){return Title;}}
    }
}
