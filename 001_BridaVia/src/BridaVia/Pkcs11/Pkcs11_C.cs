/*
 * Wraps a loaded Pkcs11Module. GetInstance rejects a null name, loads the module by name and wraps
 * it, while Initialize and Finalize_ forward directly to the wrapped module.
 */
using System;
using BridaVia.Pkcs11;
using BridaVia.Pkcs11.Wrapper;

namespace BridaVia.Pkcs11
{
	public class Module
	{
		private Pkcs11Module p11Module;

		protected Module(Pkcs11Module p11Module)
		{
			this.p11Module = p11Module;
		}

		internal Pkcs11Module P11Module
		{
			get { return p11Module; }
		}

		public void Finalize_()
		{
			p11Module.Finalize_();
		}

		public static Module GetInstance(String moduleName)
		{
			if (moduleName == null)
			{
				throw new Exception("Argument \"pkcs11ModuleName\" must not be null.");
			}

			Pkcs11Module P11Module = Pkcs11Module.GetInstance(moduleName);
			Module module = new Module(P11Module);
			return module;
		}
		public void Initialize()
		{
			p11Module.Initialize();
		}
	} // end of public class Module
}
