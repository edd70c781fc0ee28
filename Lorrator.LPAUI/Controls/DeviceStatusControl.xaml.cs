/*
 * Reports the rendered width of each device status control to one static listener, and holds
 * shared per-container minimum widths and a translatable device label prefix. On a size change,
 * the control's Name and ActualWidth go to whatever listener is assigned to the static property,
 * and nothing is sent while none is set. The minimum widths sit in a single static array indexed
 * by container kind, so every caller reads and writes the same values.
 */
using Lorrator.LPAUI.Models;
using Lorrator.LPAUI.ViewModels;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Lorrator.LPAUI.Controls
{
    public interface IDeviceStatusControlListener
    {
        void OnSizeChanged(string controlName, double actualWidth);
    }

    /// <summary>
    /// Interaction logic for DeviceStatusControl
    /// </summary>
    public partial class DeviceStatusControl : UserControl
    {
        public static IDeviceStatusControlListener DeviceStatusControlListener { get; set; }

        public DeviceStatusControl()
        {
            InitializeComponent();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                // Only a real, nonzero width is forwarded. The control is identified by its Name,
                // so an unnamed control reports an empty string.
                if (!double.IsNaN(fe.ActualWidth) && fe.ActualWidth != 0.0)
                {
                    DeviceStatusControlListener?.OnSizeChanged(fe.Name, fe.ActualWidth);
                }
            }
        }
    }

    [TP.Library.MultiLingual.MLClass]
    public class DeviceStatusTextInfo
    {
        public enum ContainerType
        {
            Device,
            Contamination,
            Water,
            Temperature
        }

        /// <summary>
        /// The array is sized from the enum's member count (four), so each ContainerType value maps
        /// to one slot. Entries read 0 until SetMinWidth assigns them.
        /// </summary>
        private static double[] containerMinWidths = new double[Enum.GetValues(typeof(ContainerType)).Length];
        private static readonly TP.Library.MultiLingual.MLString deviceNameText = new TP.Library.MultiLingual.MLString("Device: ");
        public static DeviceStatusTextInfo Instance { get; set; } = new DeviceStatusTextInfo();
        private object mutex = new object();

        public static string Identifier(string id) 
        { 
            // For example, id "A1" gives the translated "Device: " prefix followed by "A1".
            return $"{deviceNameText}{id}"; 
        }

        public static double GetMinWidth(ContainerType container)
        {
            int index = (int)container;
            return containerMinWidths[index];
        }

        public static void SetMinWidth(ContainerType container, double minWidth)
        {
            int index = (int)container;
            containerMinWidths[index] = minWidth;
        }
    }
}
