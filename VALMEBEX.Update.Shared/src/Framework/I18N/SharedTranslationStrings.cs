/*
 * Declares an empty class for shared translation strings, with no members.
 */
using VALMEBEX.Update.Common.Framework.StringExtensions;

namespace VALMEBEX.Update.Shared.Framework.I18N
{
    public class SharedTranslationStrings
    {
    }
}
