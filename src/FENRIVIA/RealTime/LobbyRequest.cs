/*
 * Holds an app key, a user id and three integers; it has no behaviour.
 */
namespace FENRIVIA.RealTime
{
    class LobbyRequest
    {
        public string appkey { get; set; }
        public string userId { get; set; }
        public int first { get; set; }
        public int second { get; set; }
        public int third { get; set; }
    }
}
