/*
 * Drives the toolkit's list and edit controls the way a user would, running view code on TestApp's
 * dispatcher. OnDispatcher runs a body there and waits for it. Part finds named template parts in
 * the visual tree, and Click calls a control's protected click or mouse-up handler through
 * reflection. Command is a bare ICommand for hooking a query callback into a control. The
 * list-item test needs no dispatcher, because it touches no visual tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Jalvelin.VALRETEC.Toolkit.Silverlight.Controls;
using Xunit;

namespace Tests
{
    public class ToolkitTests
    {
        /// <summary>
        /// Runs the view's part on the dispatcher, then lets what it queued there run too.
        /// </summary>
        private static void OnDispatcher(Action action)
        {
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            TestApp.Current.Dispatcher.BeginInvoke(() =>
            {
                // Catching here lets done still be set when an assertion fails, so the test
                // reports the real failure instead of timing out.
                try { action(); } catch (Exception ex) { failure = ex; }
                // Queued behind the action, so work the action queued itself runs before the wait
                // ends. This is why events raised later, such as ValueChanged, are visible once
                // OnDispatcher returns.
                TestApp.Current.Dispatcher.BeginInvoke(done.Set);
            });
            // Five seconds at most; a hung dispatcher fails the test here.
            Assert.True(done.Wait(5000));
            if (failure != null)
            {
                // The original failure is kept as the inner exception.
                throw new Exception("on the dispatcher", failure);
            }
        }

        private static T Part<T>(DependencyObject root, string name) where T : DependencyObject
        {
            // The search is depth-first in pre-order, and a match needs both the name and the type
            // T.
            if (root is FrameworkElement element && element.Name == name && root is T found)
            {
                return found;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                T part = Part<T>(VisualTreeHelper.GetChild(root, i), name);
                if (part != null)
                {
                    return part;
                }
            }
            // No element in this subtree matches.
            return null;
        }

        /// <summary>
        /// A user's click: a button's OnClick, or the mouse button released over an element.
        /// </summary>
        private static void Click(UIElement element)
        {
            if (element is ButtonBase)
            {
                typeof(ButtonBase).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(element, null);
            }
            else
            {
                typeof(UIElement).GetMethod("OnMouseLeftButtonUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(element, new object[] { new MouseButtonEventArgs() });
            }
        }

        private class Command : ICommand
        {
            private readonly Action _execute;
            public Command(Action execute) { _execute = execute; }
            /// <summary>
            /// The accessors drop their handlers, since CanExecute never changes.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter) { _execute(); }
        }

        [Fact]
        public void EditListFiltersCommitsTogglesAndTakesFeedback()
        {
            List<string> shown = null, changed = new List<string>(), notified = new List<string>();
            CcsEditListControl edit = null;
            TextBox text = null;
            OnDispatcher(() =>
            {
                edit = new CcsEditListControl { ItemsSource = new[] { "Alpha", "Beta", "Gamma" } };
                edit.ApplyTemplate();
                edit.Populated += (s, e) => shown = e.Data.Cast<string>().ToList();
                edit.ValueChanged += (s, e) => changed.Add(e.Value);
                edit.PropertyChanged += (s, e) => notified.Add(e.PropertyName);
                text = Part<TextBox>(edit, "Text");

                // The filter is case-insensitive and matches anywhere in an item: "ET" matches
                // only "Beta".
                text.Text = "ET";
                Assert.Equal(new[] { "Beta" }, shown);
                Assert.True(edit.IsDropDownOpen);
                text.Text = "";
                Assert.Equal(3, shown.Count);

                edit.SelectedItem = "Beta";
                // Closing the drop-down with a selection sets Value right away, but ValueChanged
                // only arrives after the dispatcher runs queued work, so changed is still empty
                // here.
                edit.IsDropDownOpen = false;
                Assert.Equal("Beta", edit.Value);
                Assert.Empty(changed);
            });
            Assert.Equal(new[] { "Beta" }, changed);
            Assert.Contains("Value", notified);

            OnDispatcher(() =>
            {
                text.Text = "Be";
                text.Text = "Beta";
                // Once the text reads "Beta" again, the last populated list holds all three items.
                Assert.Equal(3, shown.Count);

                // Each click on the text toggles the drop-down.
                Click(text);
                Assert.False(edit.IsDropDownOpen);
                Click(text);
                Assert.True(edit.IsDropDownOpen);

                // Feedback sets Value, Text and the TextBox together. The check after this block
                // shows it raises no ValueChanged.
                edit.FeedbackValue = "Gamma";
                Assert.Equal("Gamma", edit.Value);
                Assert.Equal("Gamma", edit.Text);
                Assert.Equal("Gamma", text.Text);
            });
            Assert.Equal(new[] { "Beta" }, changed);
        }

        [Fact]
        public void DynamicStringListEditsQueriesAndCommitsOnlyOnOk()
        {
            List<string> changed = new List<string>();
            OnDispatcher(() =>
            {
                CcsDynamicStringListControl list = new CcsDynamicStringListControl { Value = "two" };
                list.ApplyTemplate();
                int queries = 0;
                // Each query lists one item more than the last: first "one" and "two", then all
                // three.
                list.QueryValueListCommand = new Command(() => list.ItemsSource = new[] { "one", "two", "three" }.Take(2 + queries++).ToList());
                list.ValueChanged += (s, e) => changed.Add(e.Value);

                TextBox text = Part<TextBox>(list, "Text");
                Assert.Equal("two", text.Text);
                // Typing sets Value immediately.
                text.Text = "typed";
                Assert.Equal("typed", list.Value);
                list.Value = "two";
                Assert.Equal("two", text.Text);

                // The button runs the query once and opens a new selection dialog in a popup, with
                // the current value selected.
                Click(Part<Button>(list, "Button"));
                Assert.Equal(1, queries);
                CcsItemsSelectionDialog dialog = VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<CcsItemsSelectionDialog>().Single();
                ListBox values = Part<ListBox>(dialog, "ValuesListBox");
                Assert.Equal(new[] { "one", "two" }, values.ItemsSource.Cast<string>());
                Assert.Equal("two", values.SelectedItem);

                // Refresh runs the query again, which now yields three items.
                Click(Part<Button>(dialog, "RefreshBtn"));
                Assert.Equal(new[] { "one", "two", "three" }, values.ItemsSource.Cast<string>());
                values.SelectedItem = "three";
                // A selection in the list is mirrored into the value box.
                Assert.Equal("three", Part<AutoCompleteBox>(dialog, "SelectedValueBox").SelectedItem);
                // Cancel closes the popup and leaves Value unchanged.
                Click(Part<Button>(dialog, "CancelBtn"));
                Assert.Equal("two", list.Value);
                Assert.DoesNotContain(VisualTreeHelper.GetOpenPopups(), p => p.Child == dialog);

                Click(Part<Button>(list, "Button"));
                CcsItemsSelectionDialog second = VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<CcsItemsSelectionDialog>().Single();
                // Every opening builds a new dialog.
                Assert.NotSame(dialog, second);
                Part<ListBox>(second, "ValuesListBox").SelectedItem = "one";
                Click(Part<Button>(second, "OkBtn"));
                Assert.Equal("one", list.Value);

                list.FeedbackValue = "fed";
                Assert.Equal("fed", list.Value);
            });
            // typed, two and one each raised ValueChanged (its handlers read Value when they run);
            // the feedback raised none
            Assert.Equal(new[] { "fed", "fed", "fed" }, changed);
        }

        [Fact]
        public void ListItemsConvertKeysKeepTheirMapAndNotifyOnChange()
        {
            // Keys that parse as integers or booleans become those types; anything else stays a
            // string.
            Assert.Equal(new object[] { 42, true, "abc" }, new[] { "42", "True", "abc" }.Select(k => new CcsListItem(k, null).Key));

            CcsListItemSource items = new CcsListItemSource();
            items.Add("7", "seven");
            items.Add("x", "ex");
            // The source is indexed by the converted key, so "7" is found as the integer 7.
            Assert.Equal("seven", items[7].Value);
            items.RemoveAt(0);
            // RemoveAt also removes the key from the map, so the key can be added again
            // afterwards.
            Assert.Throws<KeyNotFoundException>(() => items[7]);
            items.Add("7", "seven again");
            Assert.Equal("seven again", items[7].Value);
            items.Clear();
            Assert.Throws<KeyNotFoundException>(() => items["x"]);

            SolidColorBrush red = new SolidColorBrush(Colors.Red);
            CcsLedStateItem led = new CcsLedStateItem(1, "led", red, true);
            List<string> notified = new List<string>();
            led.PropertyChanged += (s, e) => notified.Add(e.PropertyName);
            led.Color = red;
            led.IsEnabled = true;
            // Assigning the same brush instance or the same flag raises nothing.
            Assert.Empty(notified);
            led.Color = new SolidColorBrush(Colors.Yellow);
            led.IsEnabled = false;
            Assert.Equal(new[] { "Color", "IsEnabled" }, notified);
        }
    }
}
