/*
 * Checks that a model is refused when its licence key does not validate or the licence names
 * another service or seat. Also checks that the repository document keeps its data through a write
 * and reload, and how expiry and grace are judged. Each repository test overwrites the same
 * repository file through LocalRepository, so these tests run serially in one collection.
 * LocalRepository builds one model tied to one licence by a shared GUID and seat. The last test
 * compares a locally hosted web service's answers with the local ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Marshal.Repository;
using Marshal.Repository.Database;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// Tests that write the local repository document run one at a time.
	/// </summary>
	[CollectionDefinition("LocalRepository", DisableParallelization = true)]
	public class LocalRepositoryCollection { }

	public static class LocalRepository
	{
		/// <summary>
		/// Writes the repository document and the model files beside it; no key written here validates.
		/// </summary>
		public static void Write(XMLRepository repository, params string[] modelFiles)
		{
			// The directory may not exist yet.
			Directory.CreateDirectory(Engine.RepositoryDirectory);
			using (XmlTextWriter writer = new XmlTextWriter(Engine.RepositoryFilePath, System.Text.Encoding.UTF8))
			{
				repository.WriteXml(writer);
			}
			foreach (string file in modelFiles)
			{
				// Each named model file gets minimal placeholder XML; UnknownModelIsNotServed
				// writes none.
				File.WriteAllText(Path.Combine(Engine.RepositoryDirectory, file), "<Marshal/>");
			}
		}

		public static XMLRepository OneModel(string serviceName, string seat, DateTime expiry)
		{
			XMLRepository repository = new XMLRepository();
			MarshalStructure m = new MarshalStructure("Orders.xml", "", "", null, "");
			// The service links the model to the licence through the same GUID and seat.
			m.Services.Add(new Service("5c0ffee0-0000-0000-0000-000000000001", "seat-1"));
			repository.MarshalStructures.Add(m);
			// The licence holds only the given seat, so the service and seat parameters let a test
			// break either link.
			repository.Licenses.Add(new License("5c0ffee0-0000-0000-0000-000000000001", serviceName, expiry, "0000", new List<LicenseSeat> { new LicenseSeat(seat) }));
			return repository;
		}
	}

	[Collection("LocalRepository")]
	public class RepositoryTests
	{
		[Fact]
		public void LicenceWithAKeyThatDoesNotValidateIsRefusedLocally()
		{
			XMLRepository repository = LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1));
			LocalRepository.Write(repository, "Orders.xml");

			// Neither flag is set when the key does not validate.
			Assert.False(repository.Licenses[0].IsValid);
			Assert.False(repository.Licenses[0].IsValidated);
			Assert.Null(new Engine().GetMarshalStructureAsMemoryStream("Orders.xml", "Marshal.Archiver"));
			Assert.Empty(Loader.ListModels("Marshal.Archiver", null));
			Assert.Null(Loader.LoadModel("Orders.xml", "Marshal.Archiver", null));
		}

		[Theory]
		[InlineData("Marshal.Integrator", "seat-1")]
		[InlineData("Marshal.Archiver", "seat-2")]
		public void ModelLicensedToAnotherServiceOrSeatIsRefused(string serviceName, string seat)
		{
			XMLRepository repository = LocalRepository.OneModel(serviceName, seat, DateTime.Now.AddYears(1));
			LocalRepository.Write(repository, "Orders.xml");

			Assert.Empty(Engine.ValidLicenses(repository, repository.MarshalStructures[0], "Marshal.Archiver"));
			Assert.Null(new Engine().GetMarshalStructureAsMemoryStream("Orders.xml", "Marshal.Archiver"));
		}

		[Fact]
		public void UnknownModelIsNotServed()
		{
			// An empty repository, so no model is known.
			LocalRepository.Write(new XMLRepository());
			Assert.Null(new Engine().GetMarshalStructureAsMemoryStream("Missing.xml", "Marshal.Archiver"));
		}

		[Fact]
		public void RepositoryDocumentSurvivesWriteAndReload()
		{
			// A fixed time down to the second, so the reload must keep the time, not just the day.
			DateTime expiry = new DateTime(2030, 5, 6, 7, 8, 9);
			XMLRepository repository = LocalRepository.OneModel("Marshal.Archiver", "seat-1", expiry);
			// A second service gives the model another seat it can be found by.
			repository.MarshalStructures[0].Services.Add(new Service("other-guid", "seat-9"));
			LocalRepository.Write(repository);

			XMLRepository loaded = Engine.LoadRepository();
			// Lookups ignore case for model names, GUIDs and seats, as the upper-case arguments
			// show.
			MarshalStructure m = loaded.FindMarshalStructure("ORDERS.XML");
			Assert.Equal(new[] { "seat-1", "seat-9" }, m.Services.Select(s => s.LicenseSeat));
			License l = loaded.FindLicense("5C0FFEE0-0000-0000-0000-000000000001", true);
			Assert.Equal("Marshal.Archiver", l.ServiceName);
			Assert.Equal(expiry, l.ExpiryDate);
			Assert.Equal("0000", l.Key);
			Assert.Equal("seat-1", l.FindSeat("SEAT-1").Seat);
			// Found through its second service, the model is the same instance as the one found by
			// name.
			Assert.Same(m, loaded.FindMarshalStructureByLicense("other-guid", "seat-9"));
		}

		[Fact]
		public void ExpiredAndGracePeriodAroundTheExpiryDate()
		{
			License Lic(DateTime? expiry) => new License("g", "s", expiry, "", new List<LicenseSeat>());

			License active = Lic(DateTime.Now.AddDays(1));
			Assert.False(active.Expired);
			Assert.False(active.IsInGracePeriod);

			// Ten days past expiry is expired but still in grace; 61 days is past grace.
			License inGrace = Lic(DateTime.Now.AddDays(-10));
			Assert.True(inGrace.Expired);
			Assert.True(inGrace.IsInGracePeriod);

			License pastGrace = Lic(DateTime.Now.AddDays(-61));
			Assert.True(pastGrace.Expired);
			Assert.False(pastGrace.IsInGracePeriod);

			// A missing date counts as expired, with no grace and no validity.
			License noDate = Lic(null);
			Assert.True(noDate.Expired);
			Assert.False(noDate.IsInGracePeriod);
			Assert.False(noDate.IsValid);
		}

		[Fact]
		public void WebServiceStandInAnswersLikeTheLocalRepository()
		{
			XMLRepository repository = LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1));
			LocalRepository.Write(repository, "Orders.xml");
			string url = "http://127.0.0.1:8091/Marshal.Repository.Publisher/Repository.asmx";

			// Hosts the service for the using block; url points at it.
			using (new WebHost("stubs/RepositoryPublisher", "/Marshal.Repository.Publisher", 9091, 8091))
			{
				Assert.Equal(Loader.ListModels("Marshal.Archiver", null).Select(m => m.ToString()), Loader.ListModels("Marshal.Archiver", url).Select(m => m.ToString()));
				// The web service also refuses the model whose key does not validate, and it
				// returns nothing for an unknown model.
				Assert.Null(Loader.LoadModel("Orders.xml", "Marshal.Archiver", url));
				Assert.Null(Loader.LoadModel("Missing.xml", "Marshal.Archiver", url));
			}
		}
	}
}
