/*
 * Arranges UserControls as a ring on the template's canvas by animating each item's Angle
 * property, and turns the ring when an item is clicked. The Items list is mirrored onto the canvas
 * once OnApplyTemplate has found it. LayoutItems spreads the items to evenly spaced angles and
 * focuses the first one. Clicking an unfocused item turns every item by the same amount so the
 * clicked one lands on the focused angle, while clicking the focused item raises LCI_Command.
 * LiveCards_Item.Flying is set while either animation runs and cleared by its Completed handler,
 * and clicks are ignored while it or LiveCards_Item.Opened is set. Items are cast to
 * IFlyCtrl_Item, so each must implement it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.Collections.Specialized;

namespace Butterfly
{
    /// <summary>
    /// The template must supply a Canvas named flyCanvas; without it items are never shown or made
    /// clickable.
    /// </summary>
    [TemplatePart(Name = ElementFlyCanvas, Type = typeof(Canvas))]
    public class FlyCtrl : Control
    {
        #region 类型定义部分
        /// <summary>
        /// Used by both the TemplatePart attribute and GetTemplateChild, so the two cannot drift
        /// apart.
        /// </summary>
        const string ElementFlyCanvas = "flyCanvas";

        #endregion 类型定义部分

        #region 字段部分
        ObservableCollection<UserControl> _items;
        const string FlyStoryboardKey = "flyStoryboard";

        Canvas _flyCanvas;
        /// <summary>
        /// The item sitting at the focus angle. LayoutItems sets it to item 0 and each ring turn
        /// sets it to the clicked item.
        /// </summary>
        IFlyCtrl_Item _focusedItem;

        #endregion 字段部分

        // 构造对象
        public FlyCtrl()
        {
            _items = new ObservableCollection<UserControl>();
            // The handler is attached here and moved by the Items setter, so only the current list
            // drives the canvas.
            _items.CollectionChanged += new NotifyCollectionChangedEventHandler(Items_CollectionChanged);
        }

        /// <summary>
        /// Mirrors list changes onto the canvas only after the template is applied. Removal assumes
        /// canvas children sit at the same indexes as the items. Replace and Reset leave the canvas
        /// unchanged.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_flyCanvas != null)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        int al = e.NewItems.Count;
                        for (int i = 0; i < al; i++)
                            _flyCanvas.Children.Add(e.NewItems[i] as UserControl);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        int rl = e.OldItems.Count;
                        for (int j = 0; j < rl; j++)
                            _flyCanvas.Children.RemoveAt(e.OldStartingIndex + j);
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        break;
                }
            }
        }

        // Default Item
        public ObservableCollection<UserControl> Items
        {
            get { return _items; }
            set 
            {
                // Detaching from the old list stops its later changes from touching the canvas.
                _items.CollectionChanged -= new NotifyCollectionChangedEventHandler(Items_CollectionChanged);
                _items = value;
                _items.CollectionChanged += new NotifyCollectionChangedEventHandler(Items_CollectionChanged);
                // Before the template is applied OnApplyTemplate places and wires the new items.
                if (this._flyCanvas != null)
                {
                    this._flyCanvas.Children.Clear();
                    foreach (UserControl item in _items)
                    {
                        item.MouseLeftButtonDown += new MouseButtonEventHandler(Item_Click);
                        this._flyCanvas.Children.Add(item);
                    }
                }
            }
        }
        // 获取当前对象
        public IFlyCtrl_Item FocusedItem
        {
            get { return _focusedItem; }
            set { _focusedItem = value; }
        }

        // 构造插件动画
        Storyboard BuildStoryboard(UserControl item, double by,double dis, Duration duration)
        {
            // Builds one item's turn as its own storyboard, animating Angle from by to by + dis.
            // Item_Click nests these inside one outer storyboard.
            Storyboard sb = new Storyboard();
            DoubleAnimation da = new DoubleAnimation();
            da.From = by;
            da.To = by + dis;
            da.Duration = duration;
            sb.Children.Add(da);
            Storyboard.SetTarget(da, item);
            // The animation targets the item's property named Angle, which is the value
            // IFlyCtrl_Item exposes.
            Storyboard.SetTargetProperty(da, new PropertyPath("Angle"));
            return sb;
        }

        // 动画完成处理
        void SB_FlyCompleted(object sender, EventArgs e)
        {
            // Runs once the whole ring turn has finished, which lets clicks through again.
            LiveCards_Item.Flying = false;
        }

        /// <summary>
        /// Raised with the clicked item as sender and null event args when the already focused item
        /// is clicked.
        /// </summary>
        public event EventHandler LCI_Command;
        // 鼠标事件
        void Item_Click(object sender, MouseButtonEventArgs e)
        {
            if (LiveCards_Item.Flying || LiveCards_Item.Opened)
            {
                return;
            }
            IFlyCtrl_Item item = (IFlyCtrl_Item)sender;
            int count = this.Items.Count;
            double by = 0;
            // FocusedItem is dereferenced here, so LayoutItems (or the setter) must have set it
            // before the first click.
            if (FocusedItem.Equals(sender))
            {
                // 打开单词翻译
                if(LCI_Command != null)
                    LCI_Command(item, null);
            }
            else
            {
                by = FocusedItem.Angle;
                FocusedItem.Focused = false;
                
                // Set before the storyboard starts so that clicks during the turn are dropped.
                LiveCards_Item.Flying = true;
                Storyboard sb = new Storyboard();
                sb.Completed += new EventHandler(SB_FlyCompleted);
                item.Focused = true;
                FocusedItem = item;

                // Gap from the focused angle to the clicked one, folded into 0 to 2π. Over π the
                // ring turns forward the short way, otherwise it turns back. With 4 items a gap of
                // 3π/2 turns +π/2.
                double cy = item.Angle - by;
                if (cy < 0)
                    cy = System.Math.PI * 2 + cy;
                for (int i = 0; i < count; i++)
                {
                    UserControl other = this.Items[i];
                    if (other != null)
                    {
                        if (cy > System.Math.PI)
                        {
                            double newcy = System.Math.PI * 2 - cy;
                            sb.Children.Add(BuildStoryboard(other,
                            ((IFlyCtrl_Item)other).Angle,
                             newcy,
                             TimeSpan.FromSeconds(newcy > System.Math.PI * 2 / count + 0.1 ? 1 : 0.6)));
                        }
                        else
                        {
                            sb.Children.Add(BuildStoryboard(other,
                                ((IFlyCtrl_Item)other).Angle,
                                -cy,
                                TimeSpan.FromSeconds(cy > (System.Math.PI * 2 / count + 0.1) ? 1 : 0.6)));
                        }
                    }
                }
                // All items share one outer storyboard, so they move together and Completed fires
                // once.
                sb.Begin();
            }
        }

        // 布局完成处理
        void SB_LayoutCompleted(object sender, EventArgs e)
        {
            LiveCards_Item.Flying = false;
        }
        // 布局所有节点
        public void LayoutItems()
        {
            // Blocks clicks until the layout animation completes.
            LiveCards_Item.Flying = true;
            Storyboard sb = new Storyboard();
            sb.Completed += new EventHandler(SB_LayoutCompleted);
            for (int i = 0; i < Items.Count; i ++)
            {
                IFlyCtrl_Item item = (IFlyCtrl_Item)this.Items[i]; 
                if (i == 0)
                {
                    FocusedItem = item;
                    item.Focused = true;
                }
                else
                    item.Focused = false;

                DoubleAnimation da = new DoubleAnimation();
                // The target for item i is π/2 + 2πi/n. Targets below 3π/2 start at π/2 and those
                // at or above it start at 5π/2, the same spot one turn up, so each item takes the
                // shorter way round. With 4 items, item 1 goes from π/2 to π and item 2 goes from
                // 5π/2 back to 3π/2.
                double cy = (System.Math.PI * 0.5) + ((System.Math.PI * 2) * i)/this.Items.Count;
                if (cy < System.Math.PI * 1.5)
                {
                    da.From = System.Math.PI * 0.5;
                    da.To = cy;
                }
                else
                {
                    da.From = System.Math.PI * 2.5;
                    da.To = cy;
                }
                da.Duration = TimeSpan.FromSeconds(1.5);
                Storyboard.SetTarget(da, (UserControl)item);
                Storyboard.SetTargetProperty(da, new PropertyPath("Angle"));
                sb.Children.Add(da);
            }
            sb.Begin();
        }

        /// <summary>
        /// Only items present when the template is applied or given through Items get the click
        /// handler; items added later are placed on the canvas but not wired.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // If the template has no canvas, _flyCanvas stays null and neither
            // Items_CollectionChanged nor the Items setter touches the canvas.
            _flyCanvas = GetTemplateChild(ElementFlyCanvas) as Canvas;
            if (_flyCanvas != null)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    UserControl item = Items[i];
                    item.MouseLeftButtonDown += new MouseButtonEventHandler(Item_Click);
                    _flyCanvas.Children.Add(item);
                }
            }
            // The base call comes after the items are placed on the canvas.
            base.OnApplyTemplate();
        }
    }
}
