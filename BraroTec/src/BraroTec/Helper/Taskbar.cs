/*
 * Declares the contract for a tab that pairs an image button with its content view, and the
 * positions a tab bar can take.
 */
using System;
using Xamarin.Forms;
using LanraVia;

namespace BraroTec.Helper
{
    public interface ISingleTab
    {
        ImageButtonEx Button { get; set; }
        View Control { get; set; }
        string Name { get; }

        event EventHandler OnTabClicked;
    }

    public enum TabControlPosition { Top, Bottom } ;
}
