/*
 * Wraps any object with a fixed display name and always reports it as visible; ToString returns
 * the name, so displays that fall back to ToString show that name.
 */
namespace SimpleMenuItems {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using App.Servers.Items;

    internal class NamedMenuItem : INamedItem
    {
        readonly object item;
        readonly string name;

        public object Item => item;

        public string Name => name;

        public bool IsVisible => true;

        public NamedMenuItem(object item, string name)
        {
            this.item = item;
            this.name = name;
        }

        public override string ToString()
            => Name;
    }
}
