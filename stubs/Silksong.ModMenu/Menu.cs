/*
 * Stand-in for the Silksong.ModMenu screens, elements and choice models. Nothing is drawn: a
 * screen is a titled list of elements, and showing one puts it on top of a navigation stack.
 * A button's submit action and a choice's value can be driven in code, as the player would.
 */
using System;
using System.Collections.Generic;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Models;

namespace Silksong.ModMenu.Screens
{
    public abstract class AbstractMenuScreen
    {
        public string Title { get; }

        protected AbstractMenuScreen(string title) { Title = title; }
    }

    public class SimpleMenuScreen : AbstractMenuScreen
    {
        private readonly List<MenuElement> elements = new();

        public IReadOnlyList<MenuElement> Elements => elements;

        public SimpleMenuScreen(string title) : base(title) { }

        public void Add(MenuElement element) => elements.Add(element);
    }

    public static class MenuScreenNavigation
    {
        private static readonly Stack<AbstractMenuScreen> shown = new();

        /// <summary>The screen on top, or null when the game's own menu shows.</summary>
        public static AbstractMenuScreen Current => shown.Count > 0 ? shown.Peek() : null;

        public static void Show(AbstractMenuScreen screen) => shown.Push(screen);

        /// <summary>Leaves screens, top first, while the predicate holds for the current one.</summary>
        public static void GoBackWhile(Func<AbstractMenuScreen, bool> predicate)
        {
            while (shown.Count > 0 && predicate(shown.Peek())) shown.Pop();
        }
    }
}

namespace Silksong.ModMenu.Elements
{
    /// <summary>The text shown by an element.</summary>
    public sealed class MenuText
    {
        public string text;

        public MenuText(string text) { this.text = text; }
    }

    public abstract class MenuElement { }

    public abstract class SelectableElement : MenuElement { }

    public class TextLabel : MenuElement
    {
        public MenuText Text { get; }

        public TextLabel(string text) { Text = new MenuText(text); }
    }

    public class TextButton : SelectableElement
    {
        public MenuText ButtonText { get; }
        public MenuText DescriptionText { get; }
        public Action OnSubmit { get; set; }

        public TextButton(string text, string description)
        {
            ButtonText = new MenuText(text);
            DescriptionText = new MenuText(description);
        }
    }

    public class ChoiceElement<T> : SelectableElement
    {
        public MenuText LabelText { get; }
        public MenuText DescriptionText { get; }
        private readonly ChoiceModel<T> model;
        public event Action<T> OnValueChanged;

        public ChoiceElement(string label, ChoiceModel<T> model, string description)
        {
            LabelText = new MenuText(label);
            DescriptionText = new MenuText(description);
            this.model = model;
            model.OnValueChanged += value => OnValueChanged?.Invoke(value);
        }

        /// <summary>The chosen value; setting it is the player's choice.</summary>
        public T Value { get => model.Value; set => model.Value = value; }
    }
}

namespace Silksong.ModMenu.Models
{
    /// <summary>A text for the menu; a plain string converts to it.</summary>
    public readonly struct LocalizedText
    {
        public string Text { get; }

        public LocalizedText(string text) { Text = text; }

        public static implicit operator LocalizedText(string text) => new(text);

        public override string ToString() => Text;
    }

    /// <summary>A fixed list of values with their labels, one of them chosen.</summary>
    public class ChoiceModel<T>
    {
        private readonly List<(T Value, LocalizedText Label)> choices;
        private int index;

        public event Action<T> OnValueChanged;

        public ChoiceModel(IEnumerable<(T, LocalizedText)> choices) { this.choices = new List<(T, LocalizedText)>(choices); }

        public T Value
        {
            get => choices[index].Value;
            set
            {
                int found = choices.FindIndex(c => EqualityComparer<T>.Default.Equals(c.Value, value));
                if (found < 0) throw new ArgumentException($"{value} is not among the choices");
                if (found == index) return;
                index = found;
                OnValueChanged?.Invoke(value);
            }
        }
    }

    public static class ChoiceModels
    {
        public static ChoiceModel<bool> ForBool(string falseText, string trueText) => new(new (bool, LocalizedText)[] { (false, falseText), (true, trueText) });

        public static ChoiceModel<T> ForLocalizedValues<T>(IEnumerable<(T, LocalizedText)> values) => new(values);
    }
}
