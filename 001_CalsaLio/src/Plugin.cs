/*
 * Adds a custom tab to the AutoCAD ribbon and runs the tools behind its buttons. Build lays out
 * fixed panels and takes each catalog button's title, kind, file, color and icons from the cached
 * tools.xml. Each button gets a RunTool handler that calls ExecuteTool, which sends a plain
 * command, a NETLOAD followed by a command, or a Lisp load and entry command to the active
 * document. The tab is first built on the first idle after startup or after a workspace change,
 * and again on reload or a language refresh. Groups copies the catalog panels, adds a favorites
 * panel and sorts them by the saved order.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Runtime; using Autodesk.Windows; using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace CalsaLio; public sealed class Plugin : IExtensionApplication { const string TabId="CALSALIO_V1"; static readonly ToolCatalogCache catalogCache=new ToolCatalogCache(Path.Combine(Root,"tools.xml"));
 /// <summary>
 /// Uses the assembly's folder, or its parent when that folder is named CAD2025 or CAD2027. For
 /// example, …\Addin\CAD2025\x.dll resolves to …\Addin, so both builds share one tools.xml and one
 /// Icons folder.
 /// </summary>
 internal static string Root{get{string location=Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;string folder=Path.GetFileName(location);return folder=="CAD2025"||folder=="CAD2027"?Path.GetDirectoryName(location)!:location;}}
 internal static XElement Catalog()=>catalogCache.Get();internal static string GroupId(XElement group)=>(string)group.Attribute("id")??(string)group.Attribute("title")!;
 /// <summary>
 /// Deep-copies every panel so callers can change the list without touching the cached catalog.
 /// Favorites are filled in the order of UiLanguage.Favorites, using the first tool whose command
 /// matches exactly and is not disabled. Unknown commands are skipped silently.
 /// </summary>
 internal static List<XElement> Groups(XElement catalog){var groups=catalog.Elements("panel").Select(g=>new XElement(g)).ToList();var favorites=new XElement("panel",new XAttribute("id","favorites"),new XAttribute("title","Favorites"),new XAttribute("titleVi","Yêu thích"),new XAttribute("color","#BA9135"));foreach(var command in UiLanguage.Favorites){var original=catalog.Elements("panel").Elements("tool").FirstOrDefault(t=>(string)t.Attribute("command")==command && (string)t.Attribute("enabled")!="false");if(original!=null)favorites.Add(new XElement(original));}
 // An empty favorites panel gets a single placeholder button that runs CBFAVORITES.
 if(!favorites.Elements().Any())favorites.Add(new XElement("tool",new XAttribute("title","Manage\nFavorites"),new XAttribute("titleVi","Quản lý\nYêu thích"),new XAttribute("command","CBFAVORITES"),new XAttribute("icon","★")));
 // Groups missing from UiLanguage.Order get int.MaxValue, so they follow the listed ones in
 // catalog order. OrderBy is stable, so the second sort moves only the group with id "brinero" to
 // the end and keeps everything else in its order.
 groups.Insert(0,favorites);var order=UiLanguage.Order;return groups.OrderBy(g=>{var index=order.IndexOf(GroupId(g));return index>=0?index:int.MaxValue;}).OrderBy(g=>GroupId(g)=="brinero"?1:0).ToList();}
 public void Initialize() { Application.Idle+=OnIdle; Application.SystemVariableChanged+=OnVariableChanged; BrineroHelp.Initialize(); }
 public void Terminate() { Application.Idle-=OnIdle; Application.SystemVariableChanged-=OnVariableChanged; BrineroHelp.Terminate(); }
 /// <summary>
 /// A workspace switch rebuilds the ribbon, so the idle hook is armed again. It is removed first so
 /// that it is never subscribed twice.
 /// </summary>
 static void OnVariableChanged(object? sender,SystemVariableChangedEventArgs e){if(!string.Equals(e.Name,"WSCURRENT",StringComparison.OrdinalIgnoreCase))return;Application.Idle-=OnIdle;Application.Idle+=OnIdle;}
 /// <summary>
 /// Waits until the ribbon exists, then unhooks itself so the build runs once per arming. Passing
 /// false, false keeps an existing tab and does not switch to it.
 /// </summary>
 static void OnIdle(object? sender, EventArgs e){ if(ComponentManager.Ribbon==null)return; Application.Idle-=OnIdle; try{Build(false,false);}catch(Exception ex){Message(ex.Message);} }
 internal static void Message(string text){var d=Application.DocumentManager.MdiActiveDocument; if(d!=null) d.Editor.WriteMessage("\nBrineRo: "+text);}
 [CommandMethod("CBRIBBON")] public void Show()=>Build(false);
 /// <summary>
 /// Both caches are cleared before Build(true), so the rebuilt tab reads tools.xml again instead of
 /// reusing the old catalog.
 /// </summary>
 [CommandMethod("CBRELOAD")] public void Reload(){catalogCache.Invalidate();LispDispatch.Invalidate();Build(true);ToolPalette.Refresh();}
 [CommandMethod("CBOPTIONS")] public void Options()=>Application.ShowModalWindow(new OptionsWindow(false,false,-1)); [CommandMethod("CBFAVORITES")] public void Favorites()=>Application.ShowModalWindow(new OptionsWindow(false,true,-1));
 [CommandMethod("CBABOUT")] public void About()=>Application.ShowModalWindow(Application.MainWindow.Handle,new OptionsWindow(true,false,-1),false); [CommandMethod("CBLICENSE")] public void License()=>Application.ShowModalWindow(Application.MainWindow.Handle,new OptionsWindow(false,false,1),false);
 [CommandMethod("CBTOOLS")] public void Tools()=>ToolPalette.Show();
 [CommandMethod("CBHELP", CommandFlags.Session)] public void Help()=>BrineroHelp.Show("index",false);
 internal static void RefreshLanguage(){Build(true);ToolPalette.Refresh();}
 /// <summary>
 /// Strips surrounding spaces and leading underscores and dots, so "_.PLOT" becomes "PLOT". Null
 /// gives an empty string.
 /// </summary>
 internal static string TypedCommand(string command)=>(command??"").Trim().TrimStart('_','.');
 internal static string CommandHint(string command)=>UiLanguage.Text("Command: ","Lệnh gõ nhanh: ")+TypedCommand(command);
 static void Build(bool reload)=>Build(reload,true);
 /// <summary>
 /// The tab is found by its fixed Id, so repeated builds replace one tab instead of adding another.
 /// </summary>
 static void Build(bool reload,bool activate){var ribbon=ComponentManager.Ribbon;if(ribbon==null){Message("Run RIBBON, then CBRIBBON.");return;}var existing=ribbon.Tabs.FirstOrDefault(t=>t.Id==TabId);
  // Without reload an existing tab is kept as it is, so CBRIBBON only brings it forward.
  if(existing!=null&&!reload){if(activate)existing.IsActive=true;return;}
  // A catalog without one of the tools below makes AddCatalogButton throw. Only the idle path
  // catches this.
  var catalog=Catalog();
  var tab=new RibbonTab{Title="BrineRo",Id=TabId};
  var flatshot=AddPanel(tab,"Flatshot");AddCatalogButton(flatshot,catalog,"BRAVATEC",UiLanguage.Text("Color\nFlatshot","Color\nFlatshot"));AddCommandButton(flatshot,UiLanguage.Text("Mono\nFlatshot","Mono\nFlatshot"),"_.FLATSHOT","M","#65717F",UiLanguage.Text("Create a monochrome 2D projection with AutoCAD Flatshot.","Tạo hình chiếu 2D đơn sắc bằng AutoCAD Flatshot."),"mono-flatshot","mono-flatshot");
  var geometry=AddPanel(tab,UiLanguage.Text("Geometry","Hình học"));AddCatalogButton(geometry,catalog,"CB_TANK_PROFILE",null);
  var cad=AddPanel(tab,"CAD CLEAN PACK");AddCatalogButton(cad,catalog,"CB_BLOCK_EXPLODE",null);AddCatalogButton(cad,catalog,"CB_COLOR_CLEAN",null);AddCatalogButton(cad,catalog,"CB_FLAT_2D",null);
  var utilities=AddPanel(tab,"Utilities");AddCatalogButton(utilities,catalog,"CB_BLOCK_RENAME",null);AddCatalogButton(utilities,catalog,"CB_COLOR_MAP",null);
  var batch=AddPanel(tab,UiLanguage.Text("Batch & Export","Xử lý hàng loạt & Xuất"));AddCatalogButton(batch,catalog,"CB_BATCH_PDF",null);AddCommandButton(batch,"Plot","_.PLOT","P","#65717F",UiLanguage.Text("Open AutoCAD's standard Plot dialog. Select a PDF plotter to print to PDF.","Mở hộp thoại Plot mặc định của AutoCAD. Chọn máy in PDF để xuất PDF."),"native-plot","native-plot");
  var my=AddPanel(tab,UiLanguage.Text("My Tools","Công cụ của tôi"));AddCommandButton(my,UiLanguage.Text("Tool\nLibrary","Thư viện\ncông cụ"),"CBTOOLS","TL","#168EAA",UiLanguage.Text("Open BrineRo Tools.","Mở bảng BrineRo Tools."),"tool-library");AddCommandButton(my,UiLanguage.Text("Reload\nTools","Tải lại\ncông cụ"),"CBRELOAD","↻","#65717F",UiLanguage.Text("Reload the CalsaLio and tool palette.","Tải lại Ribbon và bảng công cụ BrineRo."),"reload-tools");
  var about=AddPanel(tab,UiLanguage.Text("Help & License","Trợ giúp & Bản quyền"));AddCommandButton(about,UiLanguage.Text("Help","Trợ giúp"),"CBHELP","?","#65717F",UiLanguage.Text("Open the BrineRo tool guides.","Mở hướng dẫn các công cụ BrineRo."),"help");AddCommandButton(about,UiLanguage.Text("Activation","Kích hoạt"),"CBLICENSE","⌕","#65717F",UiLanguage.Text("Open BrineRo product activation.","Mở trang kích hoạt sản phẩm BrineRo."),"activation");AddCommandButton(about,UiLanguage.Text("About","Giới thiệu"),"CBABOUT","i","#65717F",UiLanguage.Text("View BrineRo version and product information.","Xem phiên bản và thông tin BrineRo."),"about");AddCommandButton(about,UiLanguage.Text("Settings","Cài đặt"),"CBOPTIONS","⚙","#65717F",UiLanguage.Text("Open BrineRo settings.","Mở cài đặt BrineRo."),"settings");
  // Four panels get large vertical buttons with their labels set here. Utilities splits on the
  // help Id, so any button other than block-rename becomes Color Map. Every geometry button
  // becomes Tank Profile. In batch, everything but Plot becomes Batch PDF Pro. The " Flatshot"
  // replace puts back the line break that AddButton flattened. All other panels are compacted.
  foreach(var panel in tab.Panels){if(panel.Source==flatshot||panel.Source==batch||panel.Source==utilities||panel.Source==geometry){foreach(var button in panel.Source.Items.OfType<RibbonButton>()){button.Size=RibbonItemSize.Large;button.Orientation=Orientation.Vertical;button.Text=button.Text.Replace(" Flatshot","\nFlatshot");if(panel.Source==utilities)button.Text=button.Id=="BRINERO_HELP_block-rename"?UiLanguage.Text("Block\nRename","Đổi tên\nblock"):UiLanguage.Text("Color\nMap","Ánh xạ\nmàu");if(panel.Source==geometry)button.Text=UiLanguage.Text("Tank\nProfile","Biên dạng\nbồn");if(panel.Source==batch)button.Text=button.Text=="Plot"?"Plot":UiLanguage.Text("Batch PDF\nPro","Xuất PDF\nhàng loạt");}continue;}CompactPanel(panel.Source);}
  // The old tab is removed only after the new one is fully built, so an exception above leaves the
  // old tab in place.
  if(existing!=null)ribbon.Tabs.Remove(existing);ribbon.Tabs.Add(tab);if(activate)tab.IsActive=true;}
 static RibbonPanelSource AddPanel(RibbonTab tab,string title){var source=new RibbonPanelSource{Title=title};tab.Panels.Add(new RibbonPanel{Source=source});return source;}
 /// <summary>
 /// rows is the ceiling of n/3 and columns is the ceiling of n/rows. Each RibbonRowPanel takes the
 /// next run of up to columns buttons, with a RibbonRowBreak before every button except the first.
 /// For example, 7 buttons give rows=3 and columns=3, so the runs are 3, 3 and 1. 4 buttons give
 /// two runs of 2.
 /// </summary>
 static void CompactPanel(RibbonPanelSource source){var buttons=source.Items.OfType<RibbonButton>().ToList();if(buttons.Count==0)return;source.Items.Clear();int rows=(buttons.Count+2)/3;int columns=(buttons.Count+rows-1)/rows;for(int start=0;start<buttons.Count;start+=columns){var row=new RibbonRowPanel();for(int i=0;i<columns&&start+i<buttons.Count;i++){if(i>0)row.Items.Add(new RibbonRowBreak());row.Items.Add(buttons[start+i]);}source.Items.Add(row);}}
 /// <summary>
 /// Unlike Groups, the lookup is case-sensitive and ignores enabled. The color comes from the
 /// parent panel, with #168EAA as the default. The title falls back to the language-chosen
 /// attribute and then to the required title.
 /// </summary>
 static void AddCatalogButton(RibbonPanelSource source,XElement catalog,string command,string? title){var tool=catalog.Elements("panel").Elements("tool").FirstOrDefault(t=>(string)t.Attribute("command")==command)??throw new InvalidDataException("Missing catalog tool: "+command);var group=tool.Parent!;if(string.IsNullOrWhiteSpace(title))title=UiLanguage.Attribute(tool,"title")??Required(tool,"title");AddButton(source,title,command,(string)tool.Attribute("kind")??"command",(string?)tool.Attribute("file"),(string?)tool.Attribute("icon")??"CB",(string?)group.Attribute("color")??"#168EAA",UiLanguage.Attribute(tool,"description"),(string?)tool.Attribute("icon16"),(string?)tool.Attribute("icon32"),(string?)tool.Attribute("helpTopic"));}
 /// <summary>
 /// Icons are read from Icons/&lt;iconKey&gt;-16.png and Icons/&lt;iconKey&gt;-32.png under Root,
 /// with the drawn label as a fallback.
 /// </summary>
 static void AddCommandButton(RibbonPanelSource source,string title,string command,string icon,string color,string description,string iconKey,string? helpTopic=null)=>AddButton(source,title,command,"command",null,icon,color,description,"Icons/"+iconKey+"-16.png","Icons/"+iconKey+"-32.png",helpTopic);
 /// <summary>
 /// Line breaks are flattened in the button text and tooltip title. The F1 hint and the
 /// BRINERO_HELP_ Id are added only when helpTopic is set, and Build's utilities relabeling depends
 /// on that Id.
 /// </summary>
 static void AddButton(RibbonPanelSource source,string title,string command,string kind,string? file,string iconLabel,string color,string description,string? icon16Path,string? icon32Path,string? helpTopic=null){ImageSource small=LoadIcon(icon16Path,16,iconLabel,color),large=LoadIcon(icon32Path,32,iconLabel,color);var button=new RibbonButton{Text=title.Replace('\r',' ').Replace('\n',' '),ShowText=true,ShowImage=true,Size=RibbonItemSize.Standard,Orientation=Orientation.Horizontal,Image=small,LargeImage=large,CommandHandler=new RunTool(kind,file,command)};button.ToolTip=new RibbonToolTip{Title=title.Replace('\n',' '),Command=TypedCommand(command),Content=description+(string.IsNullOrEmpty(helpTopic)?"":UiLanguage.Text("\nPress F1 for Brinero Help.","\nNhấn F1 để xem Brinero Help.")),IsHelpEnabled=false};if(!string.IsNullOrEmpty(helpTopic))button.Id="BRINERO_HELP_"+helpTopic;source.Items.Add(button);}
 static string Required(XElement element,string name)=>(string?)element.Attribute(name) is string value&&!string.IsNullOrWhiteSpace(value)?value:throw new InvalidDataException("Missing "+name);
 /// <summary>
 /// Draws a rounded 30×30 square at offset 1 with the label centered, on a 32-pixel canvas, then
 /// scales it to size. With size 16, the scale is 0.5. ConvertFromString throws on a color string
 /// it cannot parse.
 /// </summary>
 internal static ImageSource Icon(string label,string color,int size=32){var visual=new DrawingVisual();using(var c=visual.RenderOpen()){var brush=(SolidColorBrush)new BrushConverter().ConvertFromString(color)!;c.DrawRoundedRectangle(brush,null,new Rect(1,1,30,30),6,6);var text=new FormattedText(label,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI Semibold"),11,Brushes.White,1);c.DrawText(text,new System.Windows.Point((32-text.Width)/2,(32-text.Height)/2));}visual.Transform=new ScaleTransform(size/32d,size/32d);var bitmap=new RenderTargetBitmap(size,size,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;}
 /// <summary>
 /// Relative paths resolve under Root with forward slashes converted. OnLoad reads the whole file
 /// at once, DecodePixelWidth decodes the image at the target width, and Freeze makes it usable
 /// across threads. Any failure falls through to the drawn icon, which is created outside the try.
 /// </summary>
 internal static ImageSource LoadIcon(string? relativePath,int size,string fallbackLabel,string fallbackColor){try{if(!string.IsNullOrWhiteSpace(relativePath)){var path=Path.GetFullPath(Path.Combine(Root,relativePath.Replace('/',Path.DirectorySeparatorChar)));if(File.Exists(path)){var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=size;image.UriSource=new Uri(path,UriKind.Absolute);image.EndInit();image.Freeze();return image;}}}catch(Exception){}return Icon(fallbackLabel,fallbackColor,size);}
 static ImageSource GlyphIcon(string glyph,int size=32){var visual=new DrawingVisual();using(var c=visual.RenderOpen()){var text=new FormattedText(glyph,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI Symbol"),22,Brushes.LightGray,1);c.DrawText(text,new System.Windows.Point((32-text.Width)/2,(32-text.Height)/2));}visual.Transform=new ScaleTransform(size/32d,size/32d);var bitmap=new RenderTargetBitmap(size,size,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;}
 /// <summary>
 /// kind defaults to "command", and a tool without a command attribute throws.
 /// </summary>
 internal static void ExecuteTool(XElement tool)=>ExecuteTool((string?)tool.Attribute("kind")??"command",(string?)tool.Attribute("file"),Required(tool,"command"));
 /// <summary>
 /// Matches case-insensitively and only among tools of kind lisp. Errors are reported on the
 /// command line instead of thrown.
 /// </summary>
 internal static void ExecuteCatalogCommand(string command){try{var tool=Catalog().Elements("panel").Elements("tool").FirstOrDefault(t=>string.Equals((string?)t.Attribute("command"),command,StringComparison.OrdinalIgnoreCase)&&(string?)t.Attribute("kind")=="lisp")??throw new InvalidDataException("Unknown Lisp tool: "+command);ExecuteTool(tool);}catch(Exception error){Message(error.Message);}}
 /// <summary>
 /// Returns with no active document, and when ActivationView.Require fails for Lisp tools and
 /// BRAVATEC. Every kind other than command needs an existing file under Root. Lisp sends
 /// LoadExpression followed by the trimmed entryCommand. Other kinds are NETLOADed first, for
 /// example "_.NETLOAD\n\"&lt;Root&gt;\\t.dll\"\nFOO\n". SendStringToExecute activates the document
 /// and does not echo.
 /// </summary>
 static void ExecuteTool(string kind,string? file,string command){try{var d=Application.DocumentManager.MdiActiveDocument;if(d==null)return;if(kind=="lisp"||command=="BRAVATEC"){if(!ActivationView.Require())return;}string before="";if(kind!="command"){var path=Path.GetFullPath(Path.Combine(Root,file!));if(!File.Exists(path))throw new FileNotFoundException("Tool file not found",path);if(kind=="lisp"){var entry=(string?)Catalog().Elements("panel").Elements("tool").FirstOrDefault(t=>string.Equals((string?)t.Attribute("command"),command,StringComparison.OrdinalIgnoreCase))?.Attribute("entryCommand");if(string.IsNullOrWhiteSpace(entry))throw new InvalidDataException("Missing Lisp entryCommand: "+command);entry=entry.Trim();d.SendStringToExecute(LispDispatch.LoadExpression(path,entry)+"\n"+entry+"\n",true,false,false);return;}before="_.NETLOAD\n\""+path+"\"\n";}d.SendStringToExecute(before+command+"\n",true,false,false);}catch(Exception e){Message(e.Message);}}
 sealed class RunTool:ICommand{readonly string kind,file,command;public RunTool(string kind,string? file,string command){this.kind=kind;this.file=file!;this.command=command;}
  /// <summary>
  /// CanExecuteChanged hands subscribers to WPF's CommandManager, so the ribbon asks CanExecute
  /// again after input, for example once a drawing is opened or the last one is closed. CanExecute
  /// checks for an active document each time it is called.
  /// </summary>
  public event EventHandler? CanExecuteChanged{add=>CommandManager.RequerySuggested+=value;remove=>CommandManager.RequerySuggested-=value;} public bool CanExecute(object? p)=>Application.DocumentManager.MdiActiveDocument!=null; public void Execute(object? p)=>ExecuteTool(kind,file,command);}}
