/*
 * Restyles secondary windows' title-bar chrome when they load. Register adds one class-wide Loaded
 * handler for every Window, so it must run before those windows load. On load, a window other than
 * MainWindow is searched for buttons whose content is exactly "X" and that sit inside a DockPanel.
 * Each such button gets the close-button template, and its nearest DockPanel becomes a header that
 * drags the window. Each header then gets a help button if its window type is supported, and
 * short-label header buttons get the action-button template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan
{
    public static class PanelChrome
    {
        /// <summary>
        /// Set on the first Register call so later calls return early; a second class handler would
        /// run WindowLoaded twice per load.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            if (_registered)
                return;

            _registered = true;
            // A class handler fires for every Window instance and subclass for the life of the
            // process; nothing here removes it.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(WindowLoaded));
        }

        /// <summary>
        /// Setting Style to null drops any style's setters and template, so only the values below
        /// and the template built here apply.
        /// </summary>
        public static void ApplyCloseButton(Button button)
        {
            button.Style = null;
            button.Width = 28;
            button.Height = 24;
            button.Padding = new Thickness(0);
            button.FontWeight = FontWeights.Bold;
            button.FontSize = 12;
            button.Foreground = Brushes.White;
            button.Background = new SolidColorBrush(Color.FromRgb(5, 5, 6));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 20, 147));
            button.BorderThickness = new Thickness(1);
            button.Cursor = Cursors.Hand;

            var template = new ControlTemplate(typeof(Button));
            var root = new FrameworkElementFactory(typeof(Border));
            // The trigger setters below reach this Border through TargetName, so this name and
            // theirs must stay identical.
            root.Name = "PanelCloseChrome";
            root.SetBinding(Border.BackgroundProperty, TemplateBinding("Background"));
            root.SetBinding(Border.BorderBrushProperty, TemplateBinding("BorderBrush"));
            root.SetBinding(Border.BorderThicknessProperty, TemplateBinding("BorderThickness"));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The template has no Border padding, so the button's Padding becomes the presenter's
            // margin; with Padding 0 the glyph is centred with no inset.
            content.SetBinding(FrameworkElement.MarginProperty, TemplateBinding("Padding"));
            root.AppendChild(content);
            template.VisualTree = root;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(85, 255, 20, 147)), "PanelCloseChrome"));
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(204, 255, 105, 180)), "PanelCloseChrome"));
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 20, 147)), "PanelCloseChrome"));
            // When the button is both hovered and pressed, the later pressed trigger wins for
            // Background, while the hover border brush still applies.
            template.Triggers.Add(hover);
            template.Triggers.Add(pressed);

            button.Template = template;
        }

        /// <summary>
        /// Uses the same template shape as the close button but sizes to its content, since no
        /// Width is set. String labels are upper-cased, so "Save" shows as "SAVE"; other content is
        /// left as is.
        /// </summary>
        private static void ApplyHeaderActionButton(Button button)
        {
            button.Style = null;
            if (button.Content is string label)
                button.Content = label.ToUpperInvariant();
            button.Height = 24;
            button.Padding = new Thickness(10, 4, 10, 4);
            button.FontWeight = FontWeights.SemiBold;
            button.FontSize = 11;
            button.Foreground = Brushes.White;
            button.Background = new SolidColorBrush(Color.FromArgb(51, 20, 20, 20));
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 20, 147));
            button.BorderThickness = new Thickness(1);
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.Cursor = Cursors.Hand;

            var template = new ControlTemplate(typeof(Button));
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "PanelHeaderActionChrome";
            root.SetBinding(Border.BackgroundProperty, TemplateBinding("Background"));
            root.SetBinding(Border.BorderBrushProperty, TemplateBinding("BorderBrush"));
            root.SetBinding(Border.BorderThicknessProperty, TemplateBinding("BorderThickness"));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetBinding(FrameworkElement.MarginProperty, TemplateBinding("Padding"));
            root.AppendChild(content);
            template.VisualTree = root;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(85, 255, 20, 147)), "PanelHeaderActionChrome"));
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(204, 255, 105, 180)), "PanelHeaderActionChrome"));
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 20, 147)), "PanelHeaderActionChrome"));
            template.Triggers.Add(hover);
            template.Triggers.Add(pressed);

            button.Template = template;
        }

        private static void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // The class handler also fires for MainWindow, which this check excludes.
            if (sender is not Window window || window is MainWindow)
                return;

            // A header holding several matching close buttons is collected once, so it gets at
            // most one help button and one restyle pass per load.
            var headers = new HashSet<DockPanel>();
            foreach (var button in FindCloseButtons(window))
            {
                ApplyCloseButton(button);
                if (FindHeader(button) is DockPanel header)
                {
                    headers.Add(header);
                    // A null background is not hit-testable, so the empty header area would not
                    // receive presses; Transparent makes it clickable.
                    header.Background = Brushes.Transparent;
                    // Removing before adding keeps a single subscription if Loaded is raised again
                    // for the same window.
                    header.PreviewMouseLeftButtonDown -= HeaderMouseDown;
                    header.PreviewMouseLeftButtonDown += HeaderMouseDown;
                }
            }

            foreach (var header in headers)
            {
                AddPlayerPanelHelp(window, header);
                foreach (var headerButton in header.Children.OfType<Button>())
                {
                    // Only direct children of the header are checked. "X" is skipped so its close
                    // styling stays, and labels up to 7 characters qualify: "Clear" (5) is
                    // restyled, "Save playlist" (13) is not. The "?" help button also passes and
                    // is restyled again.
                    if (headerButton.Content is string label
                        && label != "X"
                        && label.Length <= 7)
                        ApplyHeaderActionButton(headerButton);
                }
            }
        }

        private static void AddPlayerPanelHelp(Window window, DockPanel header)
        {
            // The Tag check finds a help button added on an earlier load, so repeated loads do not
            // add another.
            if (!PlayerPanelHelpWindow.Supports(window)
                || header.Children.OfType<Button>().Any(button => Equals(button.Tag, "player-panel-help")))
                return;

            var help = new Button
            {
                Content = "?",
                Tag = "player-panel-help",
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Help"
            };
            help.Click += (_, _) => PlayerPanelHelpWindow.ShowFor(window);
            DockPanel.SetDock(help, Dock.Right);
            // Index 1 places the button after the first child: children [title, X] become [title,
            // ?, X]. With no children, Math.Min gives 0 so the insert stays in range.
            header.Children.Insert(Math.Min(1, header.Children.Count), help);
            ApplyHeaderActionButton(help);
        }

        /// <summary>
        /// Dragging starts on any header press except one that starts inside a Button, so header
        /// buttons still receive their clicks.
        /// </summary>
        private static void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DockPanel header
                || Window.GetWindow(header) is not { } window
                || e.LeftButton != MouseButtonState.Pressed)
                return;

            // OriginalSource may be a text element such as a Run, which is not a Visual, so the
            // walk uses GetParent to handle both kinds of tree.
            if (FindButtonAncestor(e.OriginalSource as DependencyObject) is not null)
                return;

            // DragMove only works while the left button is down, which the check above ensures.
            window.DragMove();
        }

        /// <summary>
        /// Lazily walks the visual tree depth-first, so it finds only elements whose templates are
        /// already applied; running it from Loaded ensures that.
        /// </summary>
        private static IEnumerable<Button> FindCloseButtons(DependencyObject root)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                if (child is Button button
                    && button.Content is "X"
                    && FindHeader(button) is DockPanel)
                    yield return button;

                foreach (var found in FindCloseButtons(child))
                    yield return found;
            }
        }

        /// <summary>
        /// Returns the nearest DockPanel ancestor at any depth, not only a direct parent, so a
        /// button nested in a Grid inside a DockPanel still counts.
        /// </summary>
        private static DependencyObject? FindHeader(DependencyObject element)
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is DockPanel)
                    return parent;
            }

            return null;
        }

        private static Button? FindButtonAncestor(DependencyObject? source)
        {
            for (var current = source; current is not null; current = GetParent(current))
            {
                if (current is Button button)
                    return button;
            }

            return null;
        }

        /// <summary>
        /// FrameworkContentElement is tested before ContentElement because it derives from it; its
        /// logical Parent is tried first, then the content parent. Visuals use the visual tree, and
        /// anything else falls back to the logical tree.
        /// </summary>
        public static DependencyObject? GetParent(DependencyObject source) => source switch
        {
            FrameworkContentElement element => element.Parent ?? ContentOperations.GetParent(element),
            ContentElement element => ContentOperations.GetParent(element),
            Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(source),
            _ => LogicalTreeHelper.GetParent(source)
        };

        /// <summary>
        /// Builds the equivalent of a TemplateBinding as a Binding with a TemplatedParent source,
        /// since FrameworkElementFactory.SetBinding takes a binding object.
        /// </summary>
        private static System.Windows.Data.Binding TemplateBinding(string path)
            => new(path) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) };
    }
}
