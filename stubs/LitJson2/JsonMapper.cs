// Stand-in for LitJson2: reads JSON text through the LitJson package.
using LitJson;

namespace LitJson2
{
    public static class JsonMapper
    {
        public static JsonData ToObject(string json) => LitJson.JsonMapper.ToObject(json);
    }
}
