using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ServeToMe.Tests
{
    public class AppTests
    {
        /// <summary>
        /// A string that is not embedded stops the screen that reads it from opening.
        /// </summary>
        [Theory]
        [InlineData(typeof(ServeToMe_App.Resources.Window))]
        [InlineData(typeof(ServeToMe_App.Resources.ServeToMeWindow))]
        [InlineData(typeof(ServeToMe_App.Resources.AuthorizationSheet))]
        public void EveryStringTheScreensReadIsEmbedded(Type strings)
        {
            foreach (PropertyInfo property in strings.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)))
            {
                Assert.True(property.GetValue(null) != null, property.Name + " is not embedded");
            }
        }
    }
}
