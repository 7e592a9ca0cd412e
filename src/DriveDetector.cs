/*
 * Turns Windows device-change messages into .NET events about volumes. DriveDetector owns a hidden
 * native window, reads the broadcast header of each arrival or removal message, and raises
 * DeviceArrived or DeviceRemoved once for each drive letter set in the volume unit mask.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JetFiler
{
	public class DriveDetectorEventArgs : EventArgs
	{
		/// <summary>
		/// "E:\" の形のドライブ
		/// </summary>
		public string Drive;
	}

	public delegate void DriveDetectorEventHandler(object sender, DriveDetectorEventArgs e);

	/// <summary>
	/// 見えないトップレベルウィンドウで WM_DEVICECHANGE を受け取り、ボリュームの到着と取り外しを知らせる
	/// </summary>
	public class DriveDetector : NativeWindow
	{
		/// <summary>
		/// Standard Win32 message and event codes from Dbt.h.
		/// </summary>
		private const int WM_DEVICECHANGE = 0x0219;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
		private const int DBT_DEVTYP_VOLUME = 0x00000002;

		public event DriveDetectorEventHandler DeviceArrived;
		public event DriveDetectorEventHandler DeviceRemoved;

		public DriveDetector()
		{
			// WM_DEVICECHANGE はトップレベルウィンドウにしか届かないので、メッセージ専用ウィンドウにはしない
			CreateHandle(new CreateParams());
		}

		protected override void WndProc(ref Message m)
		{
			// Other device-change messages have no broadcast structure (LParam is zero), so they
			// are passed on untouched.
			if (m.Msg == WM_DEVICECHANGE && m.LParam != IntPtr.Zero) {
				var eventType = m.WParam.ToInt32();
				if (eventType == DBT_DEVICEARRIVAL || eventType == DBT_DEVICEREMOVECOMPLETE) {
					// DEV_BROADCAST_HDR の dbch_devicetype と DEV_BROADCAST_VOLUME の dbcv_unitmask
					if (Marshal.ReadInt32(m.LParam, 4) == DBT_DEVTYP_VOLUME) {
						// Each set bit i in the mask is drive letter 'A' + i. Example: 0x10 has
						// bit 4 set, which gives "E:\".
						var unitMask = Marshal.ReadInt32(m.LParam, 12);
						// The handler is chosen once; if nobody has subscribed to that event, the
						// loop raises nothing.
						var handler = eventType == DBT_DEVICEARRIVAL ? DeviceArrived : DeviceRemoved;
						for (var i = 0; i < 26; i++) {
							if ((unitMask & (1 << i)) != 0 && handler != null) {
								var args = new DriveDetectorEventArgs();
								args.Drive = (char)('A' + i) + @":\";
								handler(this, args);
							}
						}
					}
				}
			}
			// Every message still goes to the default window procedure, including the ones handled
			// here.
			base.WndProc(ref m);
		}
	}
}
