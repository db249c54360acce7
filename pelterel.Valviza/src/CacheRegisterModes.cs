/*
 * Declares two modes, Manual and Auto, with implicit values zero and one.
 */
namespace pelterel.Valviza {
        public enum CacheRegisterModes {
            Manual,
            Auto
        }
}
