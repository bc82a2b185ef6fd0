/*
 * Extension With runs an action on an object, then returns it for chaining.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace GarreRo {
  public static class Ext {
    public static T With<T>(this T o, Action<T> a){ a(o); return o; }
}
}
