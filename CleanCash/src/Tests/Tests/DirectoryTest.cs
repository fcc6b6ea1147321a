/*
 * An NUnit test checking that Directory returns units by Id. Two stub units are added before each
 * test, and lookup must find each by its Id and return null for an unknown Id. The DummyUnit stub
 * throws NotImplementedException from every member except Id, Dispose and the OnChange event. The
 * test would therefore fail if AddUnit or GetUnit read any other unit member.
 */
using System;
using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
  [TestFixture]
  public class DirectoryTest
  {
    private Directory _directory;

    /// <summary>
    /// SetUp runs before every test, so each test starts with a new Directory holding exactly unit1
    /// and unit2.
    /// </summary>
    [SetUp]
    public void Setup()
    {
      _directory = new Directory();

      _directory.AddUnit(new DummyUnit { Id = "unit1" });
      _directory.AddUnit(new DummyUnit { Id = "unit2" });
    }

    [Test]
    public void Test()
    {
      Assert.IsNotNull(_directory.GetUnit("unit1"));
      Assert.IsNotNull(_directory.GetUnit("unit2"));

      Assert.AreEqual("unit1", _directory.GetUnit("unit1").Id);
      Assert.AreEqual("unit2", _directory.GetUnit("unit2").Id);
      // An Id that was never added must yield null rather than an exception.
      Assert.IsNull(_directory.GetUnit("unit3"));
    }

    /// <summary>
    /// A stub for IUnit in which only Id is usable, so the Directory under test can store and
    /// return units without touching device code.
    /// </summary>
    private class DummyUnit : IUnit
    {
      #region IUnit Members

      /// <summary>
      /// Dispose does nothing, so disposing the stub cannot throw.
      /// </summary>
      public void Dispose()
      {
        
      }

      public int LicensesInstalled
      {
        get { throw new NotImplementedException(); }
      }

      public string LastApiVersion
      {
        get { throw new NotImplementedException(); }
      }

      public string LastApiDescription
      {
        get { throw new NotImplementedException(); }
      }

      public string LastUnitVersion
      {
        get { throw new NotImplementedException(); }
      }

      public UnitType LastUnitType
      {
        get { throw new NotImplementedException(); }
      }

      public string Portname
      {
        get { throw new NotImplementedException(); }
      }

      /// <summary>
      /// The event is never raised and exists only to satisfy IUnit.
      /// </summary>
      public event Unit.OnChangeEventHandler OnChange;

      public string Id { get; set; }

      public DateTime LastAccess
      {
        get { throw new NotImplementedException(); }
      }

      public UnitMainStatus LastMainStatus
      {
        get { throw new NotImplementedException(); }
      }

      public UnitStorageStatus LastStorageStatus
      {
        get { throw new NotImplementedException(); }
      }

      public void CheckPortStatus()
      {
        throw new NotImplementedException();
      }

      public void CheckStatus()
      {
        throw new NotImplementedException();
      }

      public Classes.Messages.Status RequestStatus(Classes.Messages.StatusRequest request)
      {
        throw new NotImplementedException();
      }

      public Classes.Messages.RegisterResult RegisterReceipt(string unitId, Classes.Messages.Receipt receipt)
      {
        throw new NotImplementedException();
      }

      public Classes.Messages.Identity RequestIdentity(Classes.Messages.IdentityRequest identityRequest)
      {
        throw new NotImplementedException();
      }

      public Classes.Messages.LicenseInfo RequestLicenseInformation(Classes.Messages.LicenseRequest licenseRequest)
      {
        throw new NotImplementedException();
      }

      public string CommApiVersion
      {
        get { throw new NotImplementedException(); }
      }

      public string CommApiDescription
      {
        get { throw new NotImplementedException(); }
      }

      #endregion
    }
  }
}
