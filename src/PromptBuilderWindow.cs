using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
namespace CalvaVan;
public partial class PromptBuilderWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
{
 private PromptGeneratedPreviewWindow? _generatedPreviewWindow;
 private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
 private readonly List<string> _previewMedia = [];
 private int _previewMediaIndex;
 private bool _isPreviewPlaying;
 private PromptBuilderLine? _selectedLine;
 public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
 public ObservableCollection<PromptBuilderLine> Rows { get; } = [];

 public PromptBuilderWindow() {
  InitializeComponent();
  _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
  _previewTimer.Tick += delegate {
   UpdatePreviewPlaybackState();
  };
  DataContext = this;
  Rows.CollectionChanged += Rows_CollectionChanged;
  Loaded += delegate {
   ShowGeneratedPreview();
  };
  LocationChanged += delegate {
   PositionGeneratedPreview();
  };
  SizeChanged += delegate {
   PositionGeneratedPreview();
  };
  Closed += delegate {
   _generatedPreviewWindow?.Close();
   _previewTimer.Stop();
  };
  AddDefaultRows();
  UpdateTotalTime();
  UpdateGeneratedPreview();
  UpdatePreviewOverlay();
  RenderTimeline();
 }

 private void Rows_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
  if (e.OldItems != null) {
   foreach (object item in e.OldItems) {
    ((PromptBuilderLine)item).PropertyChanged -= Row_PropertyChanged;
   }
  }
  if (e.NewItems != null) {
   foreach (object item in e.NewItems) {
    ((PromptBuilderLine)item).PropertyChanged += Row_PropertyChanged;
   }
  }
  UpdateTotalTime();
  UpdateGeneratedPreview();
  UpdatePreviewOverlay();
  RenderTimeline();
 }

 private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
  if (e.PropertyName == "End" || e.PropertyName == "Start") {
   UpdateTotalTime();
  }
  UpdateGeneratedPreview();
  UpdatePreviewOverlay();
  RenderTimeline();
 }

 private void AddDefaultRows() {
  Rows.Add(new PromptBuilderLine { Start = "00:00:05", End = "00:00:08", Text = "Good Girl", Position = "center middle" });
  Rows.Add(new PromptBuilderLine { Start = "00:00:12", End = "00:00:15", Text = "Relax deeper", Position = "center bottom" });
 }

 private void AddLine_Click(object sender, System.Windows.RoutedEventArgs e) {
  Rows.Add(new PromptBuilderLine {
   Position = "center middle"
  });
  UpdateTotalTime();
  UpdateGeneratedPreview();
  RenderTimeline();
 }

 private void InsertBefore_Click(object sender, System.Windows.RoutedEventArgs e) {
  if (!(sender is System.Windows.FrameworkElement { Tag: PromptBuilderLine row })) {
   return;
  }
  int index = Math.Max(0, Rows.IndexOf(row));
  Rows.Insert(index, new PromptBuilderLine {
   Position = "center middle"
  });
  _selectedLine = Rows[index];
  UpdateTotalTime();
  UpdateGeneratedPreview();
  UpdatePreviewOverlay();
  RenderTimeline();
 }

 private void DeleteLine_Click(object sender, System.Windows.RoutedEventArgs e) {
  if (sender is System.Windows.FrameworkElement { Tag: PromptBuilderLine row }) {
   Rows.Remove(row);
   if (_selectedLine == row) {
    _selectedLine = Rows.FirstOrDefault();
   }
   UpdateTotalTime();
   UpdateGeneratedPreview();
   UpdatePreviewOverlay();
   RenderTimeline();
  }
 }

 private void Sort_Click(object sender, System.Windows.RoutedEventArgs e) {
  List<PromptBuilderLine> sortedRows = [.. Rows.OrderBy((row) => ParseTime(row.Start)).ThenBy((row) => ParseTime(row.End))];
  // Clear reports no old items, so the rows' handlers are removed here before they are re-added.
  sortedRows.ForEach((row) => row.PropertyChanged -= Row_PropertyChanged);
  Rows.Clear();
  foreach (PromptBuilderLine row in sortedRows) {
   Rows.Add(row);
  }
  StatusText.Text = "Rows sorted by start time.";
  UpdateTotalTime();
  UpdateGeneratedPreview();
  UpdatePreviewOverlay();
  RenderTimeline();
 }

 private void LoadVideo_Click(object sender, System.Windows.RoutedEventArgs e) {
  OpenFileDialog openFileDialog = new OpenFileDialog {
   Title = "Load preview video",
   Filter = "Video files|*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mkv|All files|*.*",
   CheckFileExists = true
  };
  if (!openFileDialog.ShowDialog(this).GetValueOrDefault()) {
   return;
  }
  _previewMedia.Clear();
  _previewMedia.Add(openFileDialog.FileName);
  _previewMediaIndex = 0;
  LoadPreviewMedia();
 }

 private void LoadClips_Click(object sender, System.Windows.RoutedEventArgs e) {
  OpenFileDialog openFileDialog = new OpenFileDialog {
   Title = "Load preview clips",
   Filter = "Video files|*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mkv|All files|*.*",
   CheckFileExists = true,
   Multiselect = true
  };
  if (!openFileDialog.ShowDialog(this).GetValueOrDefault()) {
   return;
  }
  _previewMedia.Clear();
  _previewMedia.AddRange(openFileDialog.FileNames.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase));
  _previewMediaIndex = 0;
  LoadPreviewMedia();
 }

 private void LoadPreviewMedia() {
  if (_previewMedia.Count == 0) {
   return;
  }
  PreviewPlayer.Stop();
  PreviewPlayer.Source = new Uri(_previewMedia[_previewMediaIndex], UriKind.Absolute);
  PreviewEmptyText.Visibility = Visibility.Collapsed;
  SetTimelinePlayhead(0.0);
  PreviewPlayButton.Content = "Play";
  _isPreviewPlaying = false;
  StatusText.Text = ((_previewMedia.Count == 1) ? ("Loaded preview video: " + Path.GetFileName(_previewMedia[0])) : $"Loaded {_previewMedia.Count} preview clips.");
  UpdatePreviewOverlay();
 }

 private void PreviewPlay_Click(object sender, System.Windows.RoutedEventArgs e) {
  if (PreviewPlayer.Source == null) {
   StatusText.Text = "Load a video or clips first.";
   return;
  }
  if (_isPreviewPlaying) {
   PreviewPlayer.Pause();
   _previewTimer.Stop();
   _isPreviewPlaying = false;
   PreviewPlayButton.Content = "Play";
  } else {
   PreviewPlayer.Play();
   _previewTimer.Start();
   _isPreviewPlaying = true;
   PreviewPlayButton.Content = "Pause";
  }
 }

 private void PreviewPlayer_MediaOpened(object sender, System.Windows.RoutedEventArgs e) {
  if (PreviewPlayer.NaturalDuration.HasTimeSpan) {
   TimelineRangeText.Text = FormatTime(PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds);
  }
  RenderTimeline();
  UpdatePreviewPlaybackState();
 }

 private void PreviewPlayer_MediaEnded(object sender, System.Windows.RoutedEventArgs e) {
  if (_previewMedia.Count > 1) {
   _previewMediaIndex = (_previewMediaIndex + 1) % _previewMedia.Count;
   LoadPreviewMedia();
   PreviewPlayer.Play();
   _isPreviewPlaying = true;
   PreviewPlayButton.Content = "Pause";
   _previewTimer.Start();
  } else {
   _previewTimer.Stop();
   _isPreviewPlaying = false;
   PreviewPlayButton.Content = "Play";
  }
 }

 private void UpdatePreviewPlaybackState() {
  if (PreviewPlayer.Source == null) {
   PreviewTimeText.Text = "00:00:00 / 00:00:00";
   return;
  }
  double currentSeconds = PreviewPlayer.Position.TotalSeconds;
  double totalSeconds = ((PreviewPlayer.NaturalDuration.HasTimeSpan) ? PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds : 0.0);
  PreviewTimeText.Text = FormatTime(currentSeconds) + " / " + FormatTime(totalSeconds);
  SetTimelinePlayhead(currentSeconds);
  UpdatePreviewOverlay(currentSeconds);
 }

 private void TimelineCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
  double timelineDuration = GetTimelineDuration();
  if (timelineDuration <= 0.0) {
   return;
  }
  double seconds = Math.Clamp(e.GetPosition(TimelineCanvas).X, 0.0, TimelineCanvas.ActualWidth) / Math.Max(1.0, TimelineCanvas.ActualWidth) * timelineDuration;
  SetTimelinePlayhead(seconds);
  if (PreviewPlayer.Source != null) {
   PreviewPlayer.Position = TimeSpan.FromSeconds(seconds);
   UpdatePreviewPlaybackState();
  } else {
   UpdatePreviewOverlay(seconds);
  }
 }

 private void TimelineCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
  RenderTimeline();
 }

 private void PromptRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) {
  if (sender is System.Windows.FrameworkElement { Tag: PromptBuilderLine row }) {
   _selectedLine = row;
   UpdatePreviewOverlay();
   e.Handled = true;
  }
 }

 private void Save_Click(object sender, System.Windows.RoutedEventArgs e) {
  DesktopSettings current = DesktopSettingsStore.Load();
  string contentRoot = (string.IsNullOrWhiteSpace(current.ContentRootFolder) ? LorvalixContentFolders.DefaultRoot : current.ContentRootFolder);
  LorvalixContentFolders.EnsureStructure(contentRoot);
  string overlayFolder = LorvalixContentFolders.OverlayPromptsFolder(contentRoot);
  Directory.CreateDirectory(overlayFolder);
  string fileName = SanitizeFileName(_generatedPreviewWindow?.FileName ?? "");
  if (string.IsNullOrWhiteSpace(fileName)) {
   fileName = "new-prompts.txt";
  }
  if (!fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) {
   fileName += ".txt";
  }
  string promptText = (_generatedPreviewWindow?.PromptText ?? "").Trim();
  if (string.IsNullOrWhiteSpace(promptText)) {
   StatusText.Text = "Nothing to save yet.";
   _generatedPreviewWindow?.SetStatus("Nothing to save yet.");
   return;
  }
  string targetPath = System.IO.Path.Combine(overlayFolder, fileName);
  if (File.Exists(targetPath)) {
   MessageBoxResult result = MessageBox.Show(this, $"The prompt file already exists:{Environment.NewLine}{targetPath}{Environment.NewLine}{Environment.NewLine}Overwrite it?", "Overwrite prompt file?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
   if (result != MessageBoxResult.Yes) {
    StatusText.Text = "Save cancelled.";
    _generatedPreviewWindow?.SetStatus("Save cancelled.");
    return;
   }
  }
  string fileText = promptText.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd() + Environment.NewLine;
  File.WriteAllText(targetPath, fileText, Encoding.UTF8);
  int lineCount = fileText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
  StatusText.Text = $"Saved {lineCount} prompt lines: {targetPath}";
  _generatedPreviewWindow?.SetStatus($"Saved {lineCount} lines.");
 }

 private void Import_Click(object sender, System.Windows.RoutedEventArgs e) {
  DesktopSettings current = DesktopSettingsStore.Load();
  string contentRoot = (string.IsNullOrWhiteSpace(current.ContentRootFolder) ? LorvalixContentFolders.DefaultRoot : current.ContentRootFolder);
  LorvalixContentFolders.EnsureStructure(contentRoot);
  OpenFileDialog openFileDialog = new OpenFileDialog {
   Title = "Import overlay prompt file",
   InitialDirectory = LorvalixContentFolders.OverlayPromptsFolder(contentRoot),
   Filter = "Prompt text files|*.txt|All files|*.*",
   CheckFileExists = true
  };
  if (!openFileDialog.ShowDialog(this).GetValueOrDefault()) {
   return;
  }
  List<PromptBuilderLine> importedRows = [.. File.ReadLines(openFileDialog.FileName).Select(TryParsePromptLine).Where((PromptBuilderLine? line) => line != null).Cast<PromptBuilderLine>()];
  if (importedRows.Count == 0) {
   StatusText.Text = "No valid prompt lines found in that file.";
   return;
  }
  Rows.Clear();
  foreach (PromptBuilderLine row in importedRows.OrderBy((row) => ParseTime(row.Start)).ThenBy((row) => ParseTime(row.End))) {
   Rows.Add(row);
  }
  if (_generatedPreviewWindow != null) {
   _generatedPreviewWindow.FileName = Path.GetFileName(openFileDialog.FileName);
  }
  StatusText.Text = $"Imported {Rows.Count} prompt lines.";
  _generatedPreviewWindow?.SetStatus($"Imported {Rows.Count} lines.");
  UpdateTotalTime();
  UpdateGeneratedPreview();
  _selectedLine = Rows.FirstOrDefault();
  UpdatePreviewOverlay();
 }

 private static PromptBuilderLine? TryParsePromptLine(string rawLine) {
  string trimmed = rawLine.Trim();
  if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#')) {
   return null;
  }
  string[] parts = [.. trimmed.Split('|').Select((string part) => part.Trim())];
  if (parts.Length < 3) {
   return null;
  }
  string[] timeParts = [.. parts[0].Split('-', 2).Select((string part) => part.Trim())];
  if (timeParts.Length != 2) {
   return null;
  }
  return new PromptBuilderLine {
   Start = NormalizeTimeText(timeParts[0]),
   End = NormalizeTimeText(timeParts[1]),
   Position = (string.IsNullOrWhiteSpace(parts[1]) ? "center middle" : parts[1]),
   Text = string.Join(" | ", parts.Skip(2)).Trim()
  };
 }

 private static string BuildPromptLine(PromptBuilderLine row) {
  string start = FormatTime(ParseTime(row.Start));
  double parsedEnd = ParseTime(row.End);
  if (parsedEnd <= ParseTime(row.Start)) {
   parsedEnd = ParseTime(row.Start) + 3.0;
  }
  string end = FormatTime(parsedEnd);
  string position = (string.IsNullOrWhiteSpace(row.Position) ? "center middle" : row.Position.Trim());
  return $"{start}-{end} | {position} | {row.Text.Trim()}";
 }

 private void UpdateTotalTime() {
  double total = Rows.Select((row) => ParseTime(row.End)).DefaultIfEmpty(0.0).Max();
  TotalTimeText.Text = "Total: " + FormatTime(total);
  TimelineRangeText.Text = FormatTime(GetTimelineDuration());
 }

 private double GetTimelineDuration() {
  double media = (PreviewPlayer.NaturalDuration.HasTimeSpan ? PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds : 0.0);
  double promptEnd = Rows.Select((row) => ParseTime(row.End)).DefaultIfEmpty(0.0).Max();
  return (PreviewPlayer.NaturalDuration.HasTimeSpan ? Math.Max(media, promptEnd) : promptEnd);
 }

 private void RenderTimeline() {
  if (!base.IsInitialized) {
   return;
  }
  double duration = Math.Max(1.0, GetTimelineDuration());
  TimelineRangeText.Text = FormatTime(duration);
  double width = Math.Max(900.0, duration * 18.0);
  TimelineCanvas.Width = width;
  TimelineCanvas.Children.Clear();
  TimelineCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0.0, X2 = width, Y1 = 38.0, Y2 = 38.0, Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 255, 20, 147)), StrokeThickness = 1.0 });
  foreach (PromptBuilderLine row in Rows.Where((row) => !string.IsNullOrWhiteSpace(row.Text))) {
   double start = Math.Clamp(ParseTime(row.Start), 0.0, duration);
   double end = Math.Min(Math.Max(ParseTime(row.End), start + 0.25), duration);
   double left = start / duration * width;
   double blockWidth = Math.Max(12.0, (end - start) / duration * width);
   Border border = new Border {
    Width = blockWidth,
    Height = 30.0,
    Background = ((row == _selectedLine) ? new SolidColorBrush(Color.FromArgb(204, byte.MaxValue, 20, 147)) : new SolidColorBrush(Color.FromArgb(136, 139, 74, 131))),
    BorderBrush = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 20, 147)),
    BorderThickness = new Thickness(1.0),
    CornerRadius = new System.Windows.CornerRadius(4.0),
    Tag = row
   };
   border.Child = new TextBlock {
    Text = row.Text,
    Foreground = System.Windows.Media.Brushes.White,
    FontSize = 11.0,
    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
    VerticalAlignment = System.Windows.VerticalAlignment.Center,
    Margin = new Thickness(6.0, 0.0, 6.0, 0.0)
   };
   border.MouseLeftButtonDown += TimelineBlock_MouseLeftButtonDown;
   System.Windows.Controls.Canvas.SetLeft(border, left);
   System.Windows.Controls.Canvas.SetTop(border, 24.0);
   TimelineCanvas.Children.Add(border);
  }
  TimelineCanvas.Children.Add(TimelinePlayhead);
  SetTimelinePlayhead(PreviewPlayer.Source == null ? 0.0 : PreviewPlayer.Position.TotalSeconds);
 }

 private void TimelineBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
  if (!(sender is System.Windows.FrameworkElement { Tag: PromptBuilderLine row })) {
   return;
  }
  _selectedLine = row;
  double seconds = ParseTime(row.Start);
  SetTimelinePlayhead(seconds);
  if (PreviewPlayer.Source != null) {
   PreviewPlayer.Position = TimeSpan.FromSeconds(seconds);
  }
  UpdatePreviewOverlay(seconds);
  RenderTimeline();
  e.Handled = true;
 }

 private void SetTimelinePlayhead(double seconds) {
  if (!base.IsInitialized) {
   return;
  }
  double duration = Math.Max(1.0, GetTimelineDuration());
  double width = Math.Max(1.0, TimelineCanvas.ActualWidth > 0.0 ? TimelineCanvas.ActualWidth : TimelineCanvas.Width);
  double x = Math.Clamp(seconds, 0.0, duration) / duration * width;
  TimelinePlayhead.X1 = x;
  TimelinePlayhead.X2 = x;
 }

 private void UpdateGeneratedPreview() {
  if (!base.IsInitialized) {
   return;
  }
  List<string> lines = [.. Rows.Where((row) => !string.IsNullOrWhiteSpace(row.Text)).Select(BuildPromptLine).Where((line) => !string.IsNullOrWhiteSpace(line))];
  _generatedPreviewWindow?.UpdateText(string.Join(Environment.NewLine, lines));
 }

 private void UpdatePreviewOverlay() {
  UpdatePreviewOverlay((PreviewPlayer.Source == null) ? (-1.0) : PreviewPlayer.Position.TotalSeconds);
 }

 private void UpdatePreviewOverlay(double currentSeconds) {
  PromptBuilderLine? row = ((currentSeconds >= 0.0) ? Rows.FirstOrDefault((PromptBuilderLine row) => !string.IsNullOrWhiteSpace(row.Text) && currentSeconds >= ParseTime(row.Start) && currentSeconds <= ParseTime(row.End)) : null) ?? _selectedLine;
  if (row == null || string.IsNullOrWhiteSpace(row.Text)) {
   PreviewPromptText.Text = "";
   return;
  }
  PreviewPromptText.Text = row.Text.Trim();
  ApplyPreviewPosition(row.Position);
 }

 private void ApplyPreviewPosition(string? position) {
  string normalized = (position ?? "center middle").ToLowerInvariant();
  PreviewPromptText.HorizontalAlignment = (normalized.Contains("left") ? System.Windows.HorizontalAlignment.Left : (normalized.Contains("right") ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Center));
  PreviewPromptText.VerticalAlignment = (normalized.Contains("top") ? System.Windows.VerticalAlignment.Top : (normalized.Contains("bottom") ? System.Windows.VerticalAlignment.Bottom : System.Windows.VerticalAlignment.Center));
  TextAlignment textAlignment;
  switch (PreviewPromptText.HorizontalAlignment) {
   case System.Windows.HorizontalAlignment.Left: {
    textAlignment = TextAlignment.Left;
    break;
   }
   case System.Windows.HorizontalAlignment.Right: {
    textAlignment = TextAlignment.Right;
    break;
   }
   default: {
    textAlignment = TextAlignment.Center;
    break;
   }
  }
  PreviewPromptText.TextAlignment = textAlignment;
 }

 private void ShowGeneratedPreview() {
  if (_generatedPreviewWindow != null) {
   return;
  }
  _generatedPreviewWindow = new PromptGeneratedPreviewWindow {
   Owner = this
  };
  _generatedPreviewWindow.Closed += delegate {
   _generatedPreviewWindow = null;
  };
  _generatedPreviewWindow.ImportRequested += delegate {
   Import_Click(this, new System.Windows.RoutedEventArgs());
  };
  _generatedPreviewWindow.SortRequested += delegate {
   Sort_Click(this, new System.Windows.RoutedEventArgs());
  };
  _generatedPreviewWindow.SaveRequested += delegate {
   Save_Click(this, new System.Windows.RoutedEventArgs());
  };
  PositionGeneratedPreview();
  _generatedPreviewWindow.Show();
  UpdateGeneratedPreview();
 }

 private void PositionGeneratedPreview() {
  if (_generatedPreviewWindow == null) {
   return;
  }
  double workAreaRight = SystemParameters.WorkArea.Right;
  double rightSideLeft = base.Left + base.ActualWidth + 8.0;
  _generatedPreviewWindow.Left = ((rightSideLeft + _generatedPreviewWindow.Width <= workAreaRight) ? rightSideLeft : Math.Max(8.0, base.Left - _generatedPreviewWindow.Width - 8.0));
  _generatedPreviewWindow.Top = base.Top;
 }

 private static double ParseTime(string? value) {
  string text = (value ?? "").Trim();
  if (string.IsNullOrWhiteSpace(text)) {
   return 0.0;
  }
  string[] parts = text.Split(':');
  double hours;
  double minutes;
  double seconds;
  return ((parts.Length == 3 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out hours) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) ? ((hours * 3600.0) + (minutes * 60.0) + seconds) : ((parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) ? ((minutes * 60.0) + seconds) : (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double totalSeconds) ? totalSeconds : 0.0)));
 }

 private static string FormatTime(double totalSeconds) {
  return TimeSpan.FromSeconds(Math.Max(0, (int)Math.Round(totalSeconds))).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
 }

 private static string NormalizeTimeText(string value) {
  return FormatTime(ParseTime(value));
 }

 private static string SanitizeFileName(string value) {
  string text = new string(value.Trim().Select((char ch) => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
  return Regex.Replace(text, "\\s+", " ");
 }

 private void Close_Click(object sender, System.Windows.RoutedEventArgs e) {
  Close();
 }

 private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
  if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) {
   DragMove();
  }
 }

 protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
  this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
 }
}
