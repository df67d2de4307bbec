using CefSharp;
using System.Collections.Generic;
using System.Windows.Forms;

namespace bratevio
{
    //窗口键盘操作
    class CEFKeyBoardHander : IKeyboardHandler
    {
        //按键
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            // Acts on key release only, so each press triggers once and the down event is ignored.
            if (type == KeyType.KeyUp)
            {

                // Skips codes with no named Keys value before casting.
                if (Keys.IsDefined(typeof(Keys), windowsKeyCode))
                {
                    Keys key = (Keys)windowsKeyCode;
                    switch (key)
                    {
                        case Keys.F5:
                            {
                                // Requires Ctrl alone; Reload(true) bypasses the cache, and
                                // Ctrl+Shift+F5 falls back to a normal reload.
                                if (modifiers == CefEventFlags.ControlDown)
                                {
                                    browser.Reload(true);
                                }
                                else
                                {
                                    browser.Reload();
                                }
                                break;
                            }
                        case Keys.F12:
                            {
                                browser.ShowDevTools();
                                break;
                            }
                    }
                } 
           }
                // False lets every key, including F5 and F12, still reach the page.
                return false;
        }
        //预按
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            return false;
        }
    }


    //拖拽功能
    class ChromiumDragHandler : IDragHandler
    {
        //拖动进入
        public bool OnDragEnter(IWebBrowser browserControl, IBrowser browser, IDragData dragData, CefSharp.Enums.DragOperationsMask mask)
        {
            return true;
        }
        //注册拖动区域
        public void OnDraggableRegionsChanged(IWebBrowser browserControl, IBrowser browser, IList<DraggableRegion> regions)
        {
        }

        public void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {
        }

        /// <summary>
        /// CefSharp calls through the interface, so this explicit implementation decides, not the
        /// public method above; false leaves the drag to default handling.
        /// </summary>
        bool IDragHandler.OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, CefSharp.Enums.DragOperationsMask mask)
        {
            return false;
        }
    }


    //菜单相关
    class ChromiumMenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Emptying the model means no context menu appears.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }


    }
}
