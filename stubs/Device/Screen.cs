// Stands in for the phone's touch screen: shows the page on top (a popup over a modal over the navigation
// stack) as numbered text lines and turns a typed number into the touch a person would make on that element.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using MainThread = Xamarin.Forms.Platform.Android.MainThread;

namespace VELTAREX.Device
{
    public class Screen
    {
        private readonly List<(Action Tap, Action<string> Type)> _targets = new List<(Action, Action<string>)>();
        private StringBuilder _text;

        /// <summary>The page the person sees: top popup, else top modal, else the navigation stack's current page.</summary>
        public Page TopPage()
        {
            return MainThread.Invoke(() =>
            {
                Page page = PopupNavigation.Instance.PopupStack.LastOrDefault();
                var main = Application.Current?.MainPage;
                page = page ?? main?.Navigation.ModalStack.LastOrDefault() ?? main;
                while (true)
                {
                    if (page is NavigationPage navigationPage)
                        page = navigationPage.CurrentPage;
                    else if (page is FlyoutPage flyoutPage)
                        page = flyoutPage.Detail;
                    else if (page is MultiPage<Page> multiPage)
                        page = multiPage.CurrentPage;
                    else
                        return page;
                }
            });
        }

        /// <summary>The screen as text: a title line, then one numbered line per element shown.</summary>
        public string Render()
        {
            return MainThread.Invoke(() =>
            {
                _targets.Clear();
                _text = new StringBuilder();
                var page = TopPage();
                if (page == null)
                    return "== (nothing on screen) ==\n";
                var popup = PopupNavigation.Instance.PopupStack.Contains(page) ? "popup " : "";
                _text.Append($"== {popup}{page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title)} ==\n");
                Walk(page, 0, false);
                return _text.ToString();
            });
        }

        /// <summary>Touches element n of the last Render.</summary>
        public void Tap(int n)
        {
            MainThread.Invoke(() =>
            {
                (Target(n).Tap ?? throw new InvalidOperationException($"{n} cannot be tapped"))();
                return true;
            });
        }

        /// <summary>Types text into entry/editor n, or picks that item (text or 1-based number) of picker n.</summary>
        public void Type(int n, string text)
        {
            MainThread.Invoke(() =>
            {
                (Target(n).Type ?? throw new InvalidOperationException($"nothing can be typed into {n}"))(text);
                return true;
            });
        }

        /// <summary>The back button; false when there was nothing to go back to.</summary>
        public bool Back()
        {
            return MainThread.Invoke(() =>
            {
                // Only the topmost of popup, modal and main page gets the back press; an unhandled
                // press on the main page just returns false, whereas a phone would then leave the
                // app.
                var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
                var main = Application.Current.MainPage;
                var modal = main.Navigation.ModalStack.LastOrDefault();
                if (popup != null)
                {
                    if (!popup.SendBackButtonPressed())
                        PopupNavigation.Instance.PopAsync();
                }
                else if (modal != null)
                {
                    if (!modal.SendBackButtonPressed())
                        main.Navigation.PopModalAsync();
                }
                else
                    return main.SendBackButtonPressed();
                return true;
            });
        }

        private (Action Tap, Action<string> Type) Target(int n)
        {
            if (n < 1 || n > _targets.Count)
                throw new ArgumentOutOfRangeException(nameof(n), $"no element {n} on the screen");
            return _targets[n - 1];
        }

        private void Line(int depth, string kind, string text, Action tap = null, Action<string> type = null)
        {
            _targets.Add((tap, type));
            _text.Append($"{_targets.Count,3} {new string(' ', depth * 2)}{kind,-6} {OneLine(text)}\n");
        }

        /// <summary>Prints element e and what it holds; inside a row or a tapped view (onlyActive) only what can be touched.</summary>
        private void Walk(Element e, int depth, bool onlyActive)
        {
            // No layout is done, so every visible element is listed and can be touched, including
            // ones a real screen would have scrolled out of view.
            if (e is VisualElement v && !v.IsVisible)
                return;
            var enabled = !(e is VisualElement ve) || ve.IsEnabled;
            var off = enabled ? "" : " (disabled)";
            if (onlyActive && !enabled)
                return;
            var tap = e is View view && enabled && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()
                ? () => { foreach (var g in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(view); }
                : (Action)null;
            switch (e)
            {
                case Entry entry:
                    // Typing sets Text in one step, which raises a single TextChanged with no
                    // focus change and no Completed, unlike typing on a keyboard.
                    Line(depth, "entry", $"[{entry.Placeholder}] {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}{off}", null,
                        enabled ? t => entry.Text = t : (Action<string>)null);
                    return;
                case Editor editor:
                    Line(depth, "editor", $"[{editor.Placeholder}] {editor.Text}{off}", null, enabled ? t => editor.Text = t : (Action<string>)null);
                    return;
                case Button button:
                    // The tap raises Clicked and the Command through SendClicked, without the
                    // Pressed and Released that a real touch raises.
                    Line(depth, "button", (string.IsNullOrEmpty(button.Text) ? Source(button.ImageSource) : button.Text) + off,
                        enabled ? () => ((IButtonController)button).SendClicked() : (Action)null);
                    return;
                case ImageButton imageButton:
                    Line(depth, "button", Source(imageButton.Source) + off, enabled ? () => ((IButtonController)imageButton).SendClicked() : (Action)null);
                    return;
                case Picker picker:
                    var items = string.Join(" | ", picker.Items.Select((item, i) => $"{i + 1} {item}"));
                    // Picking sets SelectedIndex directly, and no picker dialog is shown.
                    Line(depth, "picker", $"[{picker.Title}] = {Summary(picker)}  ({items}){off}",
                        null, enabled ? t => picker.SelectedIndex = Pick(picker, t) : (Action<string>)null);
                    return;
                case CheckBox checkBox:
                    Line(depth, "check", (checkBox.IsChecked ? "[x]" : "[ ]") + off, enabled ? () => checkBox.IsChecked = !checkBox.IsChecked : (Action)null);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning && !onlyActive)
                        Line(depth, "busy", "...");
                    return;
                case ListView listView:
                    Rows(listView, depth);
                    return;
                case Label _:
                case Image _:
                    if (tap != null)
                        Line(depth, "tap", Summary(e), tap);
                    else if (!onlyActive)
                        Line(depth, e is Label ? "label" : "image", Summary(e));
                    return;
            }
            if (tap != null)
            {
                Line(depth, "tap", Summary(e), tap);
                depth++;
                onlyActive = true;
            }
            IEnumerable<Element> children = ((IElementController)e).LogicalChildren;
            if (e is Grid)
                children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c)).ToList();
            foreach (var child in children.ToList())
                Walk(child, depth, onlyActive);
        }

        /// <summary>A Xamarin.Forms ListView: its groups' headers and its rows, as the list realises them from ItemTemplate.</summary>
        private void Rows(ListView listView, int depth)
        {
            var templated = (ITemplatedItemsList<Cell>)listView.TemplatedItems;
            var groups = listView.IsGroupingEnabled
                ? Enumerable.Range(0, listView.TemplatedItems.Count).Select(g => templated.GetGroup(g)).ToList()
                : new List<ITemplatedItemsList<Cell>> { templated };
            // Every item gets a cell from the template here, whereas a phone only creates views
            // for the rows that are on screen.
            for (int g = 0; g < groups.Count; g++)
            {
                var group = groups[g];
                if (listView.IsGroupingEnabled)
                    Row(group.HeaderContent, "group", depth, null);
                var list = (System.Collections.IList)group;
                for (int i = 0; i < list.Count; i++)
                {
                    var cell = (Cell)list[i];
                    int groupIndex = g, inGroupIndex = i;
                    Row(cell, "row", depth, listView.IsEnabled ? () => listView.NotifyRowTapped(groupIndex, inGroupIndex, cell) : (Action)null);
                }
            }
        }

        private void Row(Cell cell, string kind, int depth, Action tap)
        {
            if (cell is ViewCell viewCell)
            {
                if (viewCell.View == null || !viewCell.View.IsVisible)
                    return;
                Line(depth, kind, Summary(viewCell.View), tap);
                Walk(viewCell.View, depth + 1, true);
            }
            else if (cell is TextCell textCell)
                Line(depth, kind, $"{textCell.Text} {textCell.Detail}".Trim(), tap);
            else if (cell != null)
                Line(depth, kind, cell.BindingContext?.ToString(), tap);
        }

        /// <summary>What a view shows, on one line: texts, pictures' file names, ticks.</summary>
        private static string Summary(Element e)
        {
            if (e is VisualElement v && !v.IsVisible || e is ListView)
                return "";
            switch (e)
            {
                case Label label:
                    return label.FormattedText?.ToString() ?? label.Text ?? "";
                case Button button:
                    return string.IsNullOrEmpty(button.Text) ? Source(button.ImageSource) : button.Text;
                case ImageButton imageButton:
                    return Source(imageButton.Source);
                case Image image:
                    return Source(image.Source);
                case Entry entry:
                    return string.IsNullOrEmpty(entry.Text) ? entry.Placeholder ?? "" : entry.IsPassword ? "***" : entry.Text;
                case Editor editor:
                    return string.IsNullOrEmpty(editor.Text) ? editor.Placeholder ?? "" : editor.Text;
                case Picker picker:
                    return picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "";
                case CheckBox checkBox:
                    return checkBox.IsChecked ? "[x]" : "[ ]";
            }
            IEnumerable<Element> children = ((IElementController)e).LogicalChildren;
            if (e is Grid)
                children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c));
            return string.Join(" | ", children.Select(Summary).Where(s => s.Length > 0));
        }

        private static string Source(ImageSource source)
        {
            switch (source)
            {
                case null:
                    return "";
                case FileImageSource file:
                    return Path.GetFileName(file.File);
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                default:
                    return "(picture)";
            }
        }

        private static int Pick(Picker picker, string text)
        {
            var index = picker.Items.IndexOf(text);
            if (index < 0)
                index = picker.Items.ToList().FindIndex(i => string.Equals(i?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0 && int.TryParse(text, out var number) && number >= 1 && number <= picker.Items.Count)
                index = number - 1;
            if (index < 0)
                throw new ArgumentException($"the picker has no item \"{text}\"");
            return index;
        }

        private static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", " / ");
    }
}
