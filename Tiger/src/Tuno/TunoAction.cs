namespace Tuno
{
    /// <summary>
    /// 发给路由站的帧的动作
    /// </summary>
    public enum TunoAction
    {
        /// <summary> worker 向路由站报到 </summary>
        Report = 1
    }
}
