/*
 * Checks the module's load and unload path. Startup has finished, and exactly one domain-unload
 * handler named OnDomainUnload is registered. Functions added to the app-domain exit list run
 * newest first when that handler is called directly, and a second call runs nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NativeImage.Tests
{
    public unsafe class ModuleTests
    {
        /// <summary>
        /// Shared by the three recorders below; the counts in the test assume nothing else adds to
        /// it.
        /// </summary>
        private static readonly List<string> calls = new List<string>();

        private static void First() => calls.Add("first");

        private static void Middle() => calls.Add("middle");

        private static void Last() => calls.Add("last");

        [Fact]
        public void StartsOnLoadAndRunsExitListLastFirstOnceOnUnload()
        {
            Assert.True(Module1.IsStartupComplete());
            Assert.Equal(1, Module1.unloadRegistrations);
            Assert.Contains(c.ModuleUninitializer._ModuleUninitializer.Cast<EventHandler>(), handler => handler.Method.Name == "OnDomainUnload");

            // The helper takes the addresses of the list's size, end and begin fields so it can
            // update them, and the address of a static field can only be taken under fixed.
            fixed (uint* size = &Module1.__exit_list_size_app_domain)
            fixed (void*** end = &Module1.__onexitend_app_domain)
            fixed (void*** begin = &Module1.__onexitbegin_app_domain)
            {
                Assert.Equal(0, Module1._atexit_helper(&First, size, end, begin));
                // 1 first, 38 middle and 1 last make the 40 entries counted after unload; with
                // those 40 registered the size field reads 64.
                for (int i = 0; i < 38; i++)
                {
                    Assert.Equal(0, Module1._atexit_helper(&Middle, size, end, begin));
                }
                Assert.Equal(0, Module1._atexit_helper(&Last, size, end, begin));
                Assert.Equal(64u, *size);
            }

            Module1.OnDomainUnload(null, null);
            Assert.Equal(40, calls.Count);
            // Index 0 holds the function registered last, so the list runs in reverse order of
            // registration.
            Assert.Equal("last", calls[0]);
            Assert.Equal("first", calls[39]);

            Module1.OnDomainUnload(null, null);
            Assert.Equal(40, calls.Count);
        }
    }
}
