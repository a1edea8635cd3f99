/*
 * Status callback for a splash box, plus a delegate that receives one.
 */
namespace Talderex.Forms
{
    public interface ISplashBox
    {
        void SetStatus(string format, params object[] args);
    }

    public delegate void SplashBoxStart(ISplashBox splashbox);
}
