using System;
using StructureMap;
using VALMEBEX.Update.Common;
using VALMEBEX.Update.Common.Framework;
using VALMEBEX.Update.Shared;
using VALMEBEX.Update.Shared.Framework.I18N;
using VALMEBEX.Update.Shared.Utilities;

namespace VALMEBEX.Update.SharedExample
{
    /// <summary>
    /// Uses the shared library as the update tool does: a container built from both registries
    /// truncates a folder, and a text class of its own reports it, translated and dated.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono VALMEBEX.Update.SharedExample.exe <folder>");
                return 2;
            }
            var container = new Container(registry =>
            {
                registry.AddRegistry<CommonRegistry>();
                registry.AddRegistry<SharedRegistry>();
            });
            var texts = new ExampleTexts();
            var emptied = container.GetInstance<IDirectoryUtility>().TruncateDirectoryDeleteEmptyDirectories(args[0]);
            Console.WriteLine(texts.Translate(ExampleTexts.Truncated), args[0], emptied, texts.UserFriendlyDateTime(DateTime.Now, container.GetInstance<IClock>()));
            return 0;
        }

        private class ExampleTexts : I18NPropertiesBase
        {
            public const string Truncated = "SharedExample.Truncated";

            static ExampleTexts()
            {
                Define(Truncated, "{2}: {0} truncated, nothing kept: {1}");
            }
        }
    }
}
