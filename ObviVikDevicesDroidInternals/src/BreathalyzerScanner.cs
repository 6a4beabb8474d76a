namespace ObviVik.Devices.Droid
{
	public class BreathalyzerScanner : BaseBreathalyzerScanner
	{
		/// <summary>
		/// Each scanner owns a fresh wrapper over the default Android adapter.
		/// </summary>
		public BreathalyzerScanner() : base(new Internals.BluetoothAdapter())
		{
		}
	}
}
