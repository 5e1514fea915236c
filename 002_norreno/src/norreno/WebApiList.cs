using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TSXBPEN;
using DrateRo.AP.Model;
using TStudy.DigitalPen;
using DrateRo.AP.Model.GradeModel;

namespace norreno
{
    class WebApiList
    {
    }
}
