using System;
using CleanCash.Classes.Messages;

namespace CleanCash.Classes
{
	/// <summary>
	/// Represent a KK-unit
	/// </summary>
	public interface IUnit
	{
		string CommApiDescription { get; }
		string CommApiVersion { get; }

		string Id { get; }

		int LicensesInstalled { get; }

		/// <summary>
		/// Last values are the most recently seen status, not a live query.
		/// </summary>
		DateTime LastAccess { get; }

		UnitMainStatus LastMainStatus { get; }

		UnitStorageStatus LastStorageStatus { get; }

		UnitType LastUnitType { get; }

		string LastUnitVersion { get; }

		string Portname { get; }

		/// <summary>
		/// The delegate type is declared inside Unit.
		/// </summary>
		event Unit.OnChangeEventHandler OnChange;

		/// <summary>
		/// Instead of using the regular status command (0000) to check the unit status, this method uses the 
		/// 'UnitTest' command (9101) which only returns information about unit type and unit version. It can 
		/// be used to initialize a port or to check is a unit is still there after communication errors.
		/// </summary>
		void CheckPortStatus();

		/// <summary>
		/// Check the status of the unit.
		/// </summary>
		/// <exception cref="UnitException">Raised when there is a problem with the status.</exception>
		void CheckStatus();

		/// <summary>
		/// Get the latest statuscode from this unit.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		/// <exception cref="UnitException">Raised when there is a problem retrieving a status code.</exception>
		Status RequestStatus(StatusRequest request);

		/// <summary>
		/// Send receipt to unit.
		/// </summary>
		/// <param name="unitId"></param>
		/// <param name="receipt"></param>
		/// <returns></returns>
		/// <exception cref="UnitException">Raised when there is a problem registering the receipt.</exception>
		RegisterResult RegisterReceipt(string unitId, Receipt receipt);

		/// <summary>
		/// Get information about the specific unit.
		/// </summary>
		/// <param name="identityRequest"></param>
		/// <returns></returns>
		/// <exception cref="UnitException">Raised when there is a problem getting the identity from the unit.</exception>
		Identity RequestIdentity(IdentityRequest identityRequest);

		/// <summary>
		/// Get information about the licenses installed.
		/// </summary>
		/// <param name="licenseRequest"></param>
		/// <returns></returns>
		/// <exception cref="UnitException">Raised when there is a problem getting the export from the unit.</exception>
		LicenseInfo RequestLicenseInformation(LicenseRequest licenseRequest);
	}
}
