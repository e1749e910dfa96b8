namespace Entities.Helper
{
    public static class Physics
    {
        /// <summary>
        /// The acceleration due to gravity (in metres/second/second).
        /// </summary>
        public static readonly float G = 9.80665f;
    }
}
