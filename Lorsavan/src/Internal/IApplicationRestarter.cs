/*
 * Internal contract behind the static ApplicationRestarter, which delegates its Restart call here.
 */
namespace Lorsavan.Internal
{
    internal interface IApplicationRestarter
    {
        void Restart();
    }
}
