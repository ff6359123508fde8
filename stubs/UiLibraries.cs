// Stand-in for the UI libraries the settings views use: the third-party tab and number controls
// (Telerik.Windows.Controls, plain WPF controls under the XAML namespace the views name) and the views'
// messaging hub (UserControlMessaging), which hands a message a view sends to the other subscribed views.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadTabControl : TabControl { }

    public class RadTabItem : TabItem { }

    public class RadNumericUpDown : RangeBase { }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>The elements of type T below the element in the visual tree, depth first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T found)
                    yield return found;
                foreach (var below in child.ChildrenOfType<T>())
                    yield return below;
            }
        }
    }
}

namespace UserControlMessaging
{
    public enum MessagingType { LiveParticleMapGUI, MapGUI, ShowTabContextMenu, HideTabContextMenu }

    public class MessagingEventArgs : System.EventArgs
    {
        public MessagingEventArgs(MessagingType type, object data) { Type = type; Data = data; }
        public MessagingType Type { get; }
        public object Data { get; }
    }

    public delegate void MessageSentEventHandler(object sender, MessagingEventArgs args);

    public interface IMessagingSubscriber
    {
        event MessageSentEventHandler SendMessage;
        void ReceiveMessage(object sender, MessagingEventArgs args);
    }

    public sealed class MessagingManager
    {
        private readonly List<IMessagingSubscriber> _subscribers = new List<IMessagingSubscriber>();
        public static MessagingManager Instance { get; } = new MessagingManager();

        public void Subscribe(IMessagingSubscriber subscriber)
        {
            _subscribers.Add(subscriber);
            subscriber.SendMessage += Deliver;
        }

        public void UnSubscribe(IMessagingSubscriber subscriber)
        {
            _subscribers.Remove(subscriber);
            subscriber.SendMessage -= Deliver;
        }

        private void Deliver(object sender, MessagingEventArgs args)
        {
            foreach (var subscriber in _subscribers.ToArray())
                if (subscriber != sender)
                    subscriber.ReceiveMessage(sender, args);
        }
    }
}
