/*
 * Builds the main window: every concrete NumSystem in the assembly becomes a row of the catalogue,
 * ordered by BookNo. Choosing a row registers the system's fields with the shared Profile, builds
 * their input controls and computes the reading. Each control writes its value into the Profile
 * under the field's key. The Profile's Changed event then saves and recomputes the reading, and
 * each block of the reading is turned into WPF elements by its type. Choose must set _system
 * before the form or the reading is shown, since both read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph
{
    /// <summary>
    /// The catalogue of systems on the left; on the right the chosen system's form and its reading.
    /// </summary>
    public sealed class MainWindow : Window
    {
        static readonly Brush Ground = new SolidColorBrush(Color.FromRgb(11, 14, 42));
        static readonly Brush Panel = new SolidColorBrush(Color.FromRgb(20, 24, 62));
        static readonly FontFamily Symbols = new FontFamily("Segoe UI, Segoe MDL2 Assets, Segoe UI Symbol");
        static readonly FontFamily Mono = new FontFamily("Consolas, Courier New");

        /// <summary>
        /// Loaded once at construction and shared by all systems; values are kept by field key, so
        /// what was typed for one system is still there when it is chosen again.
        /// </summary>
        readonly Profile _profile = Profile.Load();
        readonly ListBox _catalogue = new ListBox();
        readonly WrapPanel _form = new WrapPanel();
        readonly StackPanel _reading = new StackPanel { Margin = new Thickness(16) };
        /// <summary>
        /// The chosen system; null until the first selection. ShowForm, ShowReading and the Reset
        /// button all read it.
        /// </summary>
        NumSystem _system;

        public MainWindow()
        {
            Title = "Astrograph";
            Width = 1200; Height = 860;
            Background = Ground;
            Foreground = new SolidColorBrush(Schemes.Ink);
            FontFamily = Symbols;

            // Every class of the program that derives from NumSystem is a system of the catalogue,
            // so a system joins it as soon as its file is in the build.
            IEnumerable<NumSystem> systems = typeof(NumSystem).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(NumSystem)) && !t.IsAbstract)
                .Select(t => (NumSystem)Activator.CreateInstance(t))
                .OrderBy(s => s.BookNo);
            // Each system class needs a parameterless constructor, and the query is lazy, so the
            // instances are created here as the loop enumerates it, one per class.
            foreach (NumSystem s in systems)
            {
                // The row carries its system instance in Tag, which the selection handler reads
                // back, so the same instance is reused every time that row is chosen.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Tag = s };
                row.Children.Add(new TextBlock { Text = s.Icon, Width = 28, FontSize = 16,
                                                 Foreground = new SolidColorBrush(Schemes.Gold) });
                row.Children.Add(new TextBlock { Text = s.Name, FontSize = 14 });
                _catalogue.Items.Add(row);
            }
            _catalogue.Background = Panel;
            _catalogue.Foreground = Foreground;
            _catalogue.BorderThickness = new Thickness(0);
            _catalogue.SelectionChanged += (o, e) =>
                Choose((NumSystem)((FrameworkElement)_catalogue.SelectedItem).Tag);

            var reset = new Button { Content = "Reset", Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4),
                                     HorizontalAlignment = HorizontalAlignment.Left };
            // The form is rebuilt after a reset because its controls only read the profile when
            // they are made; they would otherwise keep showing the old values.
            reset.Click += (o, e) => { _profile.Reset(_system.Fields); ShowForm(); };

            var top = new StackPanel { Background = Panel };
            top.Children.Add(_form);
            top.Children.Add(reset);
            var right = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            right.Children.Add(top);
            // Added last, the scroll viewer fills whatever the docked top panel leaves, so only
            // the reading scrolls and the form stays in view.
            right.Children.Add(new ScrollViewer { Content = _reading, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(right, 1);
            grid.Children.Add(_catalogue);
            grid.Children.Add(right);
            Content = grid;

            // Each change is saved at once, so nothing typed is lost if the program is killed.
            _profile.Changed += () => { _profile.Save(); ShowReading(); };
            // Saved again on close as well as on each change.
            Closed += (o, e) => _profile.Save();
            // Selecting index 0 raises SelectionChanged, which runs Choose, so the first system's
            // form and reading appear at start; with no systems both panes stay empty.
            if (_catalogue.Items.Count > 0) _catalogue.SelectedIndex = 0;
        }

        void Choose(NumSystem s)
        {
            _system = s;
            // Registering fills only the gaps, so values loaded from the profile stay.
            foreach (Field f in s.Fields) _profile.Register(f);
            ShowForm();
            ShowReading();
        }

        void ShowForm()
        {
            // The old controls are dropped with their handlers; the new ones are built from the
            // current profile values.
            _form.Children.Clear();
            foreach (Field f in _system.Fields)
            {
                var cell = new StackPanel { Margin = new Thickness(8, 6, 8, 2) };
                cell.Children.Add(new TextBlock { Text = f.Label, Foreground = new SolidColorBrush(Schemes.Dim) });
                cell.Children.Add(Control(f));
                _form.Children.Add(cell);
            }
        }

        FrameworkElement Control(Field f)
        {
            // The key is copied into a local so that the handlers below capture this field's key
            // string.
            string key = f.Key;
            if (f.Kind == FieldKind.Choice)
            {
                // The initial selection is set in the initializer, before the handler is attached,
                // so building the box writes nothing back and raises no Changed.
                var box = new ComboBox { Width = f.Width, ItemsSource = f.Options, SelectedItem = _profile[key], ToolTip = f.Hint };
                box.SelectionChanged += (o, e) => _profile[key] = (string)box.SelectedItem;
                return box;
            }
            var text = new TextBox { Width = f.Width, Text = _profile[key], ToolTip = f.Hint };
            text.TextChanged += (o, e) => _profile[key] = text.Text;
            // Text and Date fields both end here as plain text boxes; only a Throw field gets the
            // roll button beside its box.
            if (f.Kind != FieldKind.Throw) return text;

            var roll = new Button { Content = f.RollCaption, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
            // The roll writes into the box, not the profile; the TextChanged handler then stores
            // it, so typed and rolled values take the same path.
            roll.Click += (o, e) => text.Text = f.Roll(Profile.Dice);
            var pair = new StackPanel { Orientation = Orientation.Horizontal };
            pair.Children.Add(text);
            pair.Children.Add(roll);
            return pair;
        }

        void ShowReading()
        {
            _reading.Children.Clear();
            try
            {
                // Compute reads every value from the profile and throws NeedInput when something
                // it needs is missing.
                Reading r = _system.Compute(_profile);
                foreach (object block in r.Blocks) _reading.Children.Add(Show(block));
            }
            catch (Exception ex)
            {
                // A NeedInput says what to type; any other fault, a picture's included, is shown
                // too, so that one system's fault does not close the window.
                _reading.Children.Clear();
                _reading.Children.Add(Line(ex.Message, 15, ex is NeedInput ? Schemes.Gold : Schemes.Rose));
            }
        }

        /// <summary>
        /// Picks the element by the block's type. Anything that is not one of the first five types
        /// is cast to VisualBlock, so an unknown block throws here, and ShowReading's catch shows
        /// that as a message in place of the reading.
        /// </summary>
        static UIElement Show(object block)
        {
            var tiles = block as TilesBlock;
            if (tiles != null)
            {
                var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
                foreach (Tile t in tiles.Tiles)
                {
                    var s = new StackPanel();
                    s.Children.Add(Line(t.Label, 11, Schemes.Dim));
                    s.Children.Add(Line(t.Value, 18, Schemes.Gold));
                    if (!string.IsNullOrEmpty(t.Note)) s.Children.Add(Line(t.Note, 11, Schemes.Dim));
                    // MaxWidth makes a long value or note wrap inside its tile instead of
                    // stretching the row.
                    wrap.Children.Add(new Border { Child = s, Background = Panel, CornerRadius = new CornerRadius(6),
                                                   Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8),
                                                   MaxWidth = 260 });
                }
                return wrap;
            }
            var head = block as HeadBlock;
            if (head != null)
            {
                var s = new StackPanel { Margin = new Thickness(0, 12, 0, 6) };
                s.Children.Add(Line(head.Text, 22, Schemes.Gold));
                if (!string.IsNullOrEmpty(head.Sub)) s.Children.Add(Line(head.Sub, 13, Schemes.Dim));
                return s;
            }
            var card = block as CardBlock;
            if (card != null)
            {
                // The tone's colour is used for both the title and the left bar, while the body
                // text stays in the ink colour.
                Color c = ToneColor(card.Tone);
                var s = new StackPanel();
                if (!string.IsNullOrEmpty(card.Title)) s.Children.Add(Line(card.Title, 15, c, true));
                s.Children.Add(Line(card.Text, 13, Schemes.Ink));
                return new Border { Child = s, Background = Panel, BorderBrush = new SolidColorBrush(c),
                                    BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 8, 12, 8),
                                    Margin = new Thickness(0, 0, 0, 8) };
            }
            var calc = block as CalcBlock;
            if (calc != null)
            {
                var s = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                if (!string.IsNullOrEmpty(calc.Title)) s.Children.Add(Line(calc.Title, 14, Schemes.Azure, true));
                var text = Line(calc.Text, 12, Schemes.Ink);
                // A fixed-width font keeps the spaces in a calculation's text lined up in columns.
                text.FontFamily = Mono;
                s.Children.Add(new Border { Child = text, Background = Panel, Padding = new Thickness(10) });
                return s;
            }
            var note = block as NoteBlock;
            if (note != null)
            {
                var text = Line(note.Text, 12, Schemes.Dim);
                text.FontStyle = FontStyles.Italic;
                text.Margin = new Thickness(0, 0, 0, 8);
                return text;
            }
            var visual = (VisualBlock)block;
            var v = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
            if (!string.IsNullOrEmpty(visual.Title)) v.Children.Add(Line(visual.Title, 14, Schemes.Azure, true));
            // The picture scales to the pane; a portrait is kept narrower than a landscape one.
            v.Children.Add(new Viewbox { Child = visual.Build(), MaxWidth = visual.Portrait ? 480 : 760,
                                         HorizontalAlignment = HorizontalAlignment.Left });
            return v;
        }

        /// <summary>
        /// Every piece of text goes through here with wrapping on; bold means SemiBold, not Bold.
        /// </summary>
        static TextBlock Line(string text, double size, Color color, bool bold = false)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = new SolidColorBrush(color),
                                   TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        }

        /// <summary>Gold, Azure and Rose are the palette's; the others get a plain colour each.</summary>
        static Color ToneColor(Tone t)
        {
            // The default case covers Gold and any value outside the enum.
            switch (t)
            {
                case Tone.Azure: return Schemes.Azure;
                case Tone.Rose: return Schemes.Rose;
                case Tone.Sage: return Color.FromRgb(159, 224, 176);
                case Tone.Dim: return Color.FromRgb(142, 138, 168);
                case Tone.Muted: return Color.FromRgb(104, 101, 130);
                case Tone.Joy: return Color.FromRgb(255, 179, 107);
                default: return Schemes.Gold;
            }
        }
    }
}
