/*
 * Declares an empty internal class with no members.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace norreno
{
    class WebApiList
    {
    }
}
