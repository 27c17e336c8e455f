/*
 * Drives the transport bar for on-demand playback: a timeline slider, skip buttons, and menus for
 * playback rate, tracks and episodes. The host window pushes player state in through Update, and
 * the control asks the host to seek, change rate, pick tracks or play episodes. A seek stores a
 * pending target that is shown in place of the reported position until the player confirms it, a
 * timeout passes or playback stops. Menus go through one shared builder so only one is open at a
 * time. Generation counters let late async seek and track results be thrown away once a newer
 * request or a reset has happened.
 */
using System; using System.Globalization; using System.IO; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using Galvato.Core; using LibVLCSharp.Shared; using Microsoft.Win32; namespace Galvato.App; public partial class VodTransport:UserControl {
 /// <summary>
 /// The slider reports seconds, so they are turned into milliseconds before seeking. Each menu
 /// button is also registered for opening on hover, and a failed open puts a notice in that
 /// button's tooltip.
 /// </summary>
 public VodTransport(){InitializeComponent();Position.SeekRequested+=async s=>await SeekAsync((long)(s*1000));menuHover.Register(RateButton,_=>Task.FromResult(BuildRateMenu()));menuHover.Register(TracksButton,token=>CreateTracksMenuAsync(TracksButton,token));menuHover.Register(EpisodeListButton,_=>Task.FromResult(BuildEpisodesMenu(EpisodeListButton)));menuHover.OpenFailed+=(button,_)=>button.ToolTip=UiText.O(Loc.T("Menü konnte nicht geladen werden."));Unloaded+=(_,_)=>CloseMenus();}
 public static readonly DependencyProperty PrimaryControlsProperty=DependencyProperty.Register(nameof(PrimaryControls),typeof(object),typeof(VodTransport));
 public static readonly DependencyProperty SecondaryControlsProperty=DependencyProperty.Register(nameof(SecondaryControls),typeof(object),typeof(VodTransport));
 public object PrimaryControls{get=>GetValue(PrimaryControlsProperty);set=>SetValue(PrimaryControlsProperty,value);}
 public object SecondaryControls{get=>GetValue(SecondaryControlsProperty);set=>SetValue(SecondaryControlsProperty,value);}
 public bool IsOnDemand{get=>onDemand;set{onDemand=value;AdaptControls();}}
 public MainWindow Host{get;set;}
 internal int SkipSeconds=>skipSeconds;
 internal event Action ControlLayoutChanged;
 /// <summary>
 /// The rate button only counts as moved to overflow in on-demand mode, because SetButtonVisibility
 /// always collapses it otherwise.
 /// </summary>
 internal bool RateInOverflow=>onDemand&&RateButton.Visibility!=Visibility.Visible;
 internal bool TracksInOverflow=>TracksButton.Visibility!=Visibility.Visible;
 internal double RateControlWidth=>RateButton.Width;
 internal void SetButtonVisibility(bool rate,bool tracks){RateButton.Visibility=onDemand&&rate?Visibility.Visible:Visibility.Collapsed;TracksButton.Visibility=tracks?Visibility.Visible:Visibility.Collapsed;}
 public bool HasOpenMenu=>openMenu?.IsOpen==true;
 internal bool IsTimelineHovering=>Position.IsPreviewActive||Position.IsMouseOver||Position.IsMouseCaptureWithin;
 bool updating;bool onDemand=true;
 PlaybackSnapshot snapshot=new(VLCState.NothingSpecial,false,0,0,null,null,0,false,1,null,100);
 readonly PlayerMenuHover menuHover=new();
 /// <summary>
 /// pendingPosition is the seek target in milliseconds. seekGeneration marks the latest seek so
 /// earlier ones can tell they have been replaced.
 /// </summary>
 long? pendingPosition;long seekStarted;long seekOrigin;int seekGeneration;bool seekInProgress;
 /// <summary>
 /// menuGeneration goes up each time a menu is built or closed, so a tracks load that was started
 /// earlier can see it is stale.
 /// </summary>
 int skipSeconds=10;ContextMenu openMenu;int menuGeneration;
 /// <summary>
 /// Moves the skip buttons out of SkipControls into the given panel, so the order becomes play,
 /// back, forward.
 /// </summary>
 internal void ArrangePlaybackButtons(Panel primary,Button play){SkipControls.Children.Remove(SeekBack);SkipControls.Children.Remove(SeekForward);int index=primary.Children.IndexOf(play);primary.Children.Insert(index+1,SeekBack);primary.Children.Insert(index+2,SeekForward);}
 static string Time(long milliseconds)=>SeekSlider.FormatTime(milliseconds/1000.0);
 void Transport_SizeChanged(object sender,SizeChangedEventArgs e)=>AdaptControls();
 /// <summary>
 /// Returns early while the named elements are not yet assigned. Without a host the control sizes
 /// itself: at a width of 700 the tracks button shows (600 or more) but the rate button does not
 /// (needs 780).
 /// </summary>
 void AdaptControls(){if(Timeline==null)return;Timeline.Visibility=SkipControls.Visibility=onDemand?Visibility.Visible:Visibility.Collapsed;SeekBack.Visibility=SeekForward.Visibility=onDemand?Visibility.Visible:Visibility.Collapsed;if(Host==null)SetButtonVisibility(ActualWidth>=780,ActualWidth>=600);ControlLayoutChanged?.Invoke();}
 /// <summary>
 /// Raising seekGeneration makes any seek still running drop its result instead of writing over
 /// this empty state.
 /// </summary>
 public void Reset(){seekGeneration++;Position.SetPreviewSource(null);seekInProgress=false;pendingPosition=null;CloseMenus();Update(new PlaybackSnapshot(VLCState.NothingSpecial,false,0,0,null,null,0,false,1,null,100));}
 /// <summary>
 /// The updating flag stops Position_Changed from treating these code-driven slider changes as user
 /// edits. The maximum is at least 1 second so the slider never has a zero range.
 /// </summary>
 public void Update(PlaybackSnapshot value){snapshot=value;updating=true;Position.SetPreviewSource(value.Seekable&&value.Length>0?Host?.TimelinePreviewChannel:null);Position.IsEnabled=value.Seekable&&value.Length>0;RateButton.IsEnabled=TracksButton.IsEnabled=value.State==VLCState.Playing||value.State==VLCState.Paused;Position.Maximum=Math.Max(1,value.Length/1000.0);
 // A pending target is kept while the seek call runs. After that it is dropped once the player
 // reaches it, 15 seconds after seekStarted, or when playback errors, stops or ends.
 if(pendingPosition is long target&&!seekInProgress&&(SeekConfirmed(value.Position,target)||Environment.TickCount64-seekStarted>15000||value.State is VLCState.Error or VLCState.Stopped or VLCState.Ended))pendingPosition=null;
 // The slider is left alone while the user drags it.
 if(!Position.IsInteracting){long displayed=PlaybackPosition;Position.Value=Math.Clamp(displayed/1000.0,0,Position.Maximum);PositionText.Text=Loc.T(Time(displayed));}
 // The duration text shows the time left. With a length of 600000 ms and a position of 150000 ms
 // it formats 450 seconds.
 DurationText.Text=Loc.T(Time(Math.Max(0,value.Length-PlaybackPosition)));DurationText.ToolTip=Loc.T(Time(PlaybackPosition))+" / "+Loc.T(Time(value.Length));RateButton.ToolTip=Loc.T("Wiedergabegeschwindigkeit")+" · "+value.Rate.ToString("0.##",Loc.Culture)+"×";RateText.Text=Loc.T($"{value.Rate:0.##}×");updating=false;UpdateSeekButtons();}
 /// <summary>
 /// A seek counts as done when the position is exact, or within 1.5 s of the target and closer to
 /// it than the start point was. From 10000 to 40000, a position of 39200 counts (800 &lt; 30000).
 /// From 40500 to 40000 it does not (800 is not less than 500), so the old position is not mistaken
 /// for arrival.
 /// </summary>
 bool SeekConfirmed(long position,long target)=>position==target||(Math.Abs(position-target)<1500&&Math.Abs(position-target)<Math.Abs(seekOrigin-target));
 /// <summary>
 /// When playback has ended, the full length is reported so the slider rests at the end.
 /// </summary>
 long PlaybackPosition=>pendingPosition??(snapshot.State==VLCState.Ended?snapshot.Length:snapshot.Position);
 void UpdateSeekButtons(){double value=Position.Value*1000;SeekBack.IsEnabled=Position.IsEnabled&&value>0;SeekForward.IsEnabled=Position.IsEnabled&&value<Math.Max(0,snapshot.Length-1);}
 /// <summary>
 /// While dragging, only the time texts update; the seek happens through SeekRequested.
 /// </summary>
 void Position_Changed(object sender,System.Windows.RoutedPropertyChangedEventArgs<double> e){if(updating)return;PositionText.Text=Loc.T(Time((long)(e.NewValue*1000)));DurationText.Text=Loc.T(Time(Math.Max(0,snapshot.Length-(long)(e.NewValue*1000))));UpdateSeekButtons();}
 internal void SetSkipSeconds(int seconds){skipSeconds=seconds;SeekBackIcon.Label=SeekForwardIcon.Label=seconds.ToString(CultureInfo.InvariantCulture);string back=Loc.F("{0} Sekunden zurück",seconds.ToString(CultureInfo.InvariantCulture)),forward=Loc.F("{0} Sekunden vor",seconds.ToString(CultureInfo.InvariantCulture));SeekBack.ToolTip=UiText.O(back);SeekForward.ToolTip=UiText.O(forward);AutomationProperties.SetName(SeekBack,back);AutomationProperties.SetName(SeekForward,forward);}
 async void Back_Click(object sender,RoutedEventArgs e)=>await SkipAsync(-skipSeconds*1000L);
 async void Forward_Click(object sender,RoutedEventArgs e)=>await SkipAsync(skipSeconds*1000L);
 /// <summary>
 /// The offset is added to PlaybackPosition, so quick repeated clicks build on the pending target.
 /// A pending 40000 plus one forward click gives 50000. SeekAsync clamps the result.
 /// </summary>
 async Task SkipAsync(long offset){if(offset<0?!SeekBack.IsEnabled:!SeekForward.IsEnabled)return;long target=PlaybackPosition+offset;Host?.ShowSeekNotice(offset);await SeekAsync(target);}
 async Task SeekAsync(long position){
   // The target is clamped to the range 0 to length−1. Without a host nothing clears
   // seekInProgress, so the pending value stays until Update's confirmation or timeout rule
   // removes it.
   int request=++seekGeneration;seekOrigin=snapshot.Position;seekInProgress=Host!=null;pendingPosition=Math.Clamp(position,0,Math.Max(0,snapshot.Length-1));seekStarted=Environment.TickCount64;Position.Value=pendingPosition.Value/1000.0;PositionText.Text=Loc.T(Time(pendingPosition.Value));UpdateSeekButtons();
   // The finally block restarts seekStarted when the call ends, so the 15-second timeout in Update
   // counts from completion. It only does this if no newer seek has started.
   try{
     if(Host!=null){
       var result=await Host.SeekOnDemandWithResultAsync(pendingPosition.Value);
       // The host result is applied only if this is still the latest seek.
       if(request==seekGeneration&&result!=null){pendingPosition=null;Update(result);}
     }
   }finally{if(request==seekGeneration){seekInProgress=false;seekStarted=Environment.TickCount64;}}
 }
 /// <summary>
 /// Raising menuGeneration makes any tracks load still running return nothing instead of opening a
 /// menu after the close.
 /// </summary>
 internal void CloseMenus(){menuGeneration++;menuHover.Cancel();if(openMenu!=null)openMenu.IsOpen=false;}
 /// <summary>
 /// Keeps a single open menu by cancelling hover opens for other buttons and closing the previous
 /// menu before making a new one.
 /// </summary>
 ContextMenu Menu(Button target){menuHover.CancelPendingExcept(target);menuGeneration++;if(openMenu!=null)openMenu.IsOpen=false;openMenu=CreatePlayerMenu(target);return openMenu;}
 async void Rate_Click(object sender,RoutedEventArgs e)=>await menuHover.OpenImmediatelyAsync(RateButton,_=>Task.FromResult(BuildRateMenu()));
 internal ContextMenu BuildRateMenu()=>BuildRateMenuFor(RateButton);
 /// <summary>
 /// The selector is at least 220 wide. Rate changes go straight to the host and the menu stays
 /// open.
 /// </summary>
 internal ContextMenu BuildRateMenuFor(Button target){var menu=Menu(target);var selector=new PlayerRateSelector{Width=Math.Max(220,menu.MaxWidth-32)};selector.SetRate(snapshot.Rate);selector.RateChanged+=async rate=>{if(Host!=null)await Host.SetOnDemandRateAsync(rate);};
  menu.Items.Add(new MenuItem{Style=(Style)FindResource("ChannelMenuItem"),Header=UiText.O(selector),Padding=new Thickness(0),Margin=new Thickness(4),StaysOpenOnClick=true,Focusable=false});return menu;}
 async void Tracks_Click(object sender,RoutedEventArgs e)=>await OpenTracksAsync(TracksButton);
 internal Task OpenTracksAsync(Button target)=>menuHover.OpenImmediatelyAsync(target,token=>CreateTracksMenuAsync(target,token));
 /// <summary>
 /// Host and the generation are captured before the await. The result is dropped if the load was
 /// cancelled or replaced, if the host changed, or if the host is closing.
 /// </summary>
 async Task<ContextMenu> CreateTracksMenuAsync(Button target,CancellationToken token){var current=Host;if(current==null)return null;int request=++menuGeneration;var tracks=await current.GetMediaTracksAsync();if(token.IsCancellationRequested||request!=menuGeneration||current!=Host||current.IsClosing)return null;return BuildTracksMenu(target,tracks);}
 /// <summary>
 /// Choosing a track or asking for a subtitle file closes the menu first. A subtitle file is added
 /// only if the dialog was accepted and the file exists.
 /// </summary>
 ContextMenu BuildTracksMenu(Button target,MediaTrackChoices tracks){var menu=Menu(target);var selector=new PlayerTrackSelector(tracks){Width=Math.Max(220,menu.MaxWidth-32)};selector.TrackSelected+=async(id,subtitle)=>{menu.IsOpen=false;if(Host!=null)await Host.SelectTrackAsync(id,subtitle);};selector.ExternalSubtitleRequested+=async()=>{menu.IsOpen=false;if(Host==null)return;var dialog=new OpenFileDialog{Filter=Loc.T("Untertitel")+" (*.srt;*.ass;*.ssa;*.vtt)|*.srt;*.ass;*.ssa;*.vtt",CheckFileExists=true};if(dialog.ShowDialog(Host).GetValueOrDefault()&&File.Exists(dialog.FileName))await Host.AddSubtitleAsync(dialog.FileName);};menu.Items.Add(new MenuItem{Header=selector,StaysOpenOnClick=true,Focusable=false,Padding=new Thickness(0),Margin=new Thickness(4),Style=(Style)FindResource("ChannelMenuItem")});return menu;}
 
 /// <summary>
 /// Padding shrinks from 10 to 4 when buttons are smaller than 56.
 /// </summary>
 internal void SetControlSize(double size){foreach(var button in new[]{SeekBack,SeekForward,RateButton,TracksButton,EpisodeListButton}){button.Width=size;button.Height=size;button.Padding=new Thickness(size<56?4:10);}}
 /// <summary>
 /// Season 2, episode 5 gives "title · S02E05". The title is hidden when less than 140 of width is
 /// available.
 /// </summary>
 internal void SetPresentation(string title,OnDemandEpisode episode,bool showEpisodes,double titleWidth){PlaybackTitle.Text=episode==null?title:title+" · S"+episode.Season.ToString("00")+"E"+episode.Number.ToString("00");PlaybackTitle.ToolTip=PlaybackTitle.Text;PlaybackTitle.Visibility=titleWidth>=140?Visibility.Visible:Visibility.Collapsed;EpisodeListButton.Visibility=showEpisodes?Visibility.Visible:Visibility.Collapsed;}
 /// <summary>
 /// A window shorter than 300 with an owner takes its size from the owner. The width is the window
 /// width minus 32, clamped to 244–520, so 400 gives 368. A height of 200 gives a maximum height of
 /// 150.
 /// </summary>
 internal static ContextMenu CreatePlayerMenu(Button target){var owner=Window.GetWindow(target);if(owner!=null&&owner.ActualHeight<300&&owner.Owner!=null)owner=owner.Owner;double width=Math.Clamp((owner?.ActualWidth??520)-32,244,520);var menu=new PlayerContextMenu{Style=(Style)Application.Current.FindResource("PlayerContextMenu"),MinWidth=Math.Min(280,width),MaxWidth=width,MaxHeight=Math.Max(120,Math.Min(460,(owner?.ActualHeight??600)-50)),Background=PlayerMenuVisuals.Surface,Foreground=Brushes.White,BorderBrush=PlayerMenuVisuals.Outline};
  // These brush keys are set on the menu itself, so items inside it pick up the dark palette. The
  // menu is then placed above the button.
  menu.Resources["Surface"]=PlayerMenuVisuals.Surface;menu.Resources["Background"]=PlayerMenuVisuals.Surface;menu.Resources["Text"]=Brushes.White;menu.Resources["Accent"]=Brushes.White;menu.Resources["Muted"]=PlayerMenuVisuals.Muted;menu.Resources["Outline"]=PlayerMenuVisuals.Outline;menu.Resources["Raised"]=new SolidColorBrush(Color.FromRgb(48,48,48));ChoiceMenu.Above(menu,target,true);return menu;}
 async void Episodes_Click(object sender,RoutedEventArgs e)=>await menuHover.OpenImmediatelyAsync(EpisodeListButton,_=>Task.FromResult(BuildEpisodesMenu(EpisodeListButton)));
 internal async void OpenEpisodes(Button target)=>await menuHover.OpenImmediatelyAsync(target,_=>Task.FromResult(BuildEpisodesMenu(target)));
 /// <summary>
 /// Returns null when there is no host. An empty list gets one disabled placeholder item.
 /// </summary>
 ContextMenu BuildEpisodesMenu(Button target){if(Host==null)return null;var menu=Menu(target);var episodes=Host.PlayerEpisodes();
  if(episodes.Length==0)menu.Items.Add(new MenuItem{Header=Loc.T("Keine Folgen verfügbar"),IsEnabled=false});
  // The current episode is checked. A click closes the menu before the host starts the chosen
  // episode.
  foreach(var episode in episodes){var item=new MenuItem{Style=(Style)FindResource("ChannelMenuItem"),IsCheckable=true,IsChecked=Host.IsCurrentEpisode(episode.Id),Header=new TextBlock{Text="S"+episode.Season.ToString("00")+"E"+episode.Number.ToString("00")+" · "+episode.Name,TextWrapping=TextWrapping.Wrap,MaxWidth=Math.Max(180,menu.MaxWidth-76)}};item.Click+=async(_,_)=>{menu.IsOpen=false;if(Host!=null)await Host.PlaySelectedEpisodeAsync(episode);};menu.Items.Add(item);}
  return menu;}
}
