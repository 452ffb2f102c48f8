/*
 * Device platforms, sent to the server as their integer values.
 */
namespace DalriVex.Center.Client {
	public enum Platform {
		Android = 0,
		iOs = 1
	}
}
