// Tests that every page is built from its markup the way navigation builds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using PhoneHost;
using WindowsPhone;
using Xunit;

namespace PPWPMath.Tests
{
    /// <summary>
    /// Each page is reached by real navigation from the main page and then checked against its own
    /// markup resource.
    /// </summary>
    public class PagesTests
    {
        /// <summary>
        /// The XAML language namespace that holds the x:Class and x:Name attributes read below.
        /// </summary>
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Theory]
        [InlineData("/MainPage.xaml")]
        [InlineData("/StepsPage.xaml")]
        [InlineData("/HelpPage.xaml")]
        [InlineData("/AboutPage.xaml")]
        [InlineData("/FeedbackPage.xaml")]
        public void PageHasEveryNamedFieldAndHandlerOfItsMarkup(string uri)
        {
            TestPhone.Home();
            TestPhone.Run("scan add(const(1);const(2))");
            TestPhone.WaitFor(() => MainPage.LastMathResult != null);
            TestPhone.Run("scan");
            Phone.Invoke(() => Shell.Page.NavigationService.Navigate(new Uri(uri, UriKind.Relative)));
            TestPhone.Run("wait 0");
            PhoneApplicationPage page = Phone.Invoke(() => Shell.Page);
            // The markup is the app assembly's manifest resource named by the URI without its
            // leading slash.
            XDocument markup = XDocument.Load(typeof(App).Assembly.GetManifestResourceStream(uri.TrimStart('/')));
            // x:Class must name the runtime type of the page that navigation created.
            Assert.Equal((string)markup.Root.Attribute(X + "Class"), page.GetType().FullName);

            foreach (XElement named in markup.Descendants().Where(e => e.Attribute(X + "Name") != null))
            {
                string name = (string)named.Attribute(X + "Name");
                // Each x:Name needs a non-public instance field holding the same object FindName
                // returns; without the field GetField returns null and the test throws.
                object field = page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
                Assert.NotNull(field);
                Assert.Same(field, page.FindName(name));
            }

            HashSet<string> attached = new HashSet<string>(Phone.Invoke(() => Phone.Tree(page).SelectMany(Handlers)).Where(d => d.Target == page).Select(d => d.Method.Name));
            // Any attribute whose value names a non-public instance method of the page counts as a
            // handler and must be among the attached ones.
            IEnumerable<string> handlers = markup.Descendants().Attributes().Where(a => page.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.NonPublic) != null).Select(a => a.Value);
            Assert.All(handlers, handler => Assert.Contains(handler, attached));
            // Returns to the main page so the next case starts from the same place.
            TestPhone.Home();
        }

        /// <summary>The delegates held by the element's events.</summary>
        private static IEnumerable<Delegate> Handlers(UIElement element)
        {
            // Walks the type and its bases, reading for each public event declared there the
            // same-named instance field, and skips events without such a field or handlers.
            for (Type type = element.GetType(); type != null; type = type.BaseType)
            {
                foreach (EventInfo evt in type.GetEvents(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    FieldInfo field = type.GetField(evt.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                    Delegate value = field == null ? null : (Delegate)field.GetValue(element);
                    if (value != null)
                    {
                        // Splits multicast delegates so each handler's target and method are
                        // checked alone.
                        foreach (Delegate d in value.GetInvocationList())
                        {
                            yield return d;
                        }
                    }
                }
            }
        }
    }
}
