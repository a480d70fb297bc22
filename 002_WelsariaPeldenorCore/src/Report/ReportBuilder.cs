namespace Welsaria.Peldenor.Core.Report
{
	using System;
	using System.Collections.Generic;
	using System.Xml;

	using Library.ChannelTypes;
	using Model;

	/// <summary>
	/// Report of an installation: what goes into it (metadata, logos, separators) and its data,
	/// an XML document whose images are referred to by id and held in Images.
	/// </summary>
	public class ReportBuilder
	{
		private readonly Dictionary<string, byte[]> m_images = new Dictionary<string, byte[]>();

		#region Builder

		public ReportBuilder(Installation installation)
		{
			Installation = installation;
		}

		#endregion

		#region Properties

		public Installation Installation { get; }

		/// <summary>
		/// Written as metadata/key elements, so each key must be an XML name.
		/// </summary>
		public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();

		public byte[] CompanyLogo { get; set; }

		public byte[] CorporateLogo { get; set; }

		/// <summary>
		/// Between the levels of a domain path and between a device and its channel.
		/// </summary>
		public string PathSeparator { get; set; } = "/";

		public string EntitiesSeparator { get; set; } = ", ";

		/// <summary>
		/// The images the last built data refers to, by id.
		/// </summary>
		public IReadOnlyDictionary<string, byte[]> Images => m_images;

		#endregion

		#region Public methods

		public XmlDocument BuildData(Func<BusDevice, bool> hasValidTopology)
		{
			m_images.Clear();
			return new ReportDataBuilder(this).BuildData(hasValidTopology);
		}

		#endregion

		#region Image ids

		internal string GetCompanyLogoImageId() => GetImageId("companyLogo", CompanyLogo);

		internal string GetCorporateLogoImageId() => GetImageId("corporateLogo", CorporateLogo);

		internal string GetImageId(BusDevice device) => GetImageId("ref-" + device.Reference?.Id, device.Reference?.Image);

		internal string GetImageId(ChannelTypePreset preset) => GetImageId("icon-" + preset.Icon?.Id, preset.Icon?.ImageLarge);

		/// <summary>
		/// Null when there is no image.
		/// </summary>
		private string GetImageId(string id, byte[] image)
		{
			if (image == null)
				return null;

			m_images[id] = image;
			return id;
		}

		#endregion
	}
}
