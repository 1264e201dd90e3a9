using System;

namespace CALVELIA.LanneNex.Helpers
{
	/// <summary>
	/// Адрес компании
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public sealed class AssemblyCompanyAddressAttribute : Attribute
    {
        /// <summary>
        /// Positional argument of the [assembly: AssemblyCompanyAddress(...)] declaration.
        /// AttributeUsage allows it only on assemblies and, with AllowMultiple left at its default,
        /// only once.
        /// </summary>
        public AssemblyCompanyAddressAttribute( string companyAddress )
        {
            this.CompanyAddress = companyAddress;
        }

        /// <summary>
        /// Gets the company address information.
        /// </summary>
        /// <value>The company address.</value>
        public string CompanyAddress { get; set; }

	}

	/// <summary>
	/// Nothing is cached. Each getter reflects over GetExecutingAssembly again, which is the
	/// assembly compiled with this class, not necessarily the entry assembly that started the
	/// process.
	/// </summary>
	public static class ApplicationInfo
	{
		/// <summary>
		/// Версия приложения.
		/// </summary>
		public static Version Version
		{
			get
			{
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			}
		}

		/// <summary>
		/// Наименование приложения
		/// </summary>
		public static string Title
		{
			get
			{
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyTitleAttribute titleAttribute = (System.Reflection.AssemblyTitleAttribute)attributes[0];
					// An attribute with an empty Title is treated like a missing one.
					if (titleAttribute.Title.Length > 0)
					{
						return titleAttribute.Title;
					}
				}
				return System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
			}
		}

		/// <summary>
		/// Продукт
		/// </summary>
		public static string ProductName
		{
			get
			{
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyProductAttribute productAttribute = (System.Reflection.AssemblyProductAttribute)attributes[0];
					return productAttribute.Product;
				}
				return "";
			}
		}

		/// <summary>
		/// Версия приложения
		/// </summary>
		public static string ProductVersion
		{
			get
			{
				return Version.ToString(2);
			}
		}

		/// <summary>
		/// Описание приложения
		/// </summary>
		public static string Description
		{
			get
			{
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyDescriptionAttribute descriptionAttribute = (System.Reflection.AssemblyDescriptionAttribute)attributes[0];
					return descriptionAttribute.Description;
				}
				return "";
			}
		}

		/// <summary>
		/// Владелец прав
		/// </summary>
		public static string CopyrightHolder
		{
			get
			{
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyCopyrightAttribute copyrightAttribute = (System.Reflection.AssemblyCopyrightAttribute)attributes[0];
					return copyrightAttribute.Copyright;
				}
				return "";
			}
		}

		/// <summary>
		/// Компания разработчик
		/// </summary>
		public static string CompanyName
		{
			get
			{
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyCompanyAttribute companyAttribute = (System.Reflection.AssemblyCompanyAttribute)attributes[0];
					return companyAttribute.Company;
				}
				return "";
			}
		}
		
		/// <summary>
		/// Адрес компании разработчика
		/// </summary>
		public static string CompanyAddress
		{
			get
			{
				// Found only if the assembly carries [assembly: AssemblyCompanyAddress(...)];
				// otherwise the empty string is returned.
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAddressAttribute), false);
				if (attributes.Length > 0)
				{
					AssemblyCompanyAddressAttribute companyAddressAttribute = (AssemblyCompanyAddressAttribute)attributes[0];
					return companyAddressAttribute.CompanyAddress;
				}
				return "";
			}
		}
	}
}
