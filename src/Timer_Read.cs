/*
 * Singleton whose one shared instance is reached through instance(); it holds no other state.
 */
namespace NCS_M_Parametrization.Model
{
    public class Timer_Read
    {
        private static readonly Timer_Read _instance = new Timer_Read();

        public static Timer_Read instance()
        {
            return _instance;
        }
    }
}
