/*
 * Contract for an item with a settable Angle and a settable Focused flag.
 */
namespace Butterfly
{
    public interface IFlyCtrl_Item
    {
        double Angle
        {
            get;
            set;
        }
        bool Focused//飞行模式下是否为当前翻页的Item
        {
            get;
            set;
        }
    }
}
