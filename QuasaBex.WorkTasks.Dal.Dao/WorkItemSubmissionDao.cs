using System;
using System.Collections.Generic;
using System.Threading;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Dal.Dao
{
	/// <summary>
	/// A concrete <code>IDao&lt;WorkItemSubmissionData&gt;</code> for management of work item class objects.
	/// </summary>
	public class WorkItemSubmissionDao : GenericDao<WorkItemSubmissionData>
	{
		/// <summary>
		/// The crypto provider.
		/// </summary>
		private ICryptographyProvider cryptographyProvider;

		/// <summary>
		/// The persistence provider instance.
		/// </summary>
		private IPersistenceProvider persistenceProvider;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:QuasaBex.WorkTasks.Dal.Dao.GenericDao`1"/> class.
		/// </summary>
		/// <param name="baseConnectionProvider">Base connection provider.</param>
		/// <param name="cryptographyProvider"><code>ICryptoProvider</code> implementation.</param>
		/// <param name="persistenceProvider"><code>IPersistenceProvider</code> instance object.</param>
		public WorkItemSubmissionDao(
			IConnectionProvider baseConnectionProvider,
			ICryptographyProvider cryptographyProvider,
			IPersistenceProvider persistenceProvider) : base(baseConnectionProvider)
		{
			if (cryptographyProvider == null)
			{
				throw new ArgumentNullException("cryptographyProvider", "ICryptoProvider cannot be null.");
			}

			this.cryptographyProvider = cryptographyProvider;

			if (persistenceProvider == null)
			{
				throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
			}

			this.persistenceProvider = persistenceProvider;
		}

		/// <inheritdoc />
		public override async Task UpdateAsync(WorkItemSubmissionData existingEntity, CancellationToken cancellationToken)
		{
			try
			{
				var connection = await EnsureConnection();
				await connection.ExecuteNonQueryAsync(existingEntity.UpdateStatement, cancellationToken);
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <inheritdoc />
		public async Task<IList<WorkItemSubmissionData>> GetAllValidOutboxWorkItemsAsync(CancellationToken cancellationToken)
		{
			var results = new List<WorkItemSubmissionData>();
			try
			{
				var connection = await EnsureConnection();
				results = await connection.ExecuteResultSetAsync<WorkItemSubmissionData>(
					string.Format("SELECT * FROM {0} WHERE ItemInConflict = 0", this.TableName),
					cancellationToken
				);

				foreach (var obj in results)
				{
					cancellationToken.ThrowIfCancellationRequested();
					this.PreInitialize(obj);
					cancellationToken.ThrowIfCancellationRequested();
				}
			}
			catch (Exception)
			{
				throw;
			}

			return results;
		}

		/// <summary>
		/// Upgrades the database.
		/// </summary>
		/// <returns>The database.</returns>
		/// <param name="cancellationToken">The cancellation token.</param>
		public async Task UpgradeDatabase(CancellationToken cancellationToken)
		{
			try
			{
				var existingReceipts = await GetAllAsync(cancellationToken);

				foreach (WorkItemSubmissionData data in existingReceipts)
				{
					data.EncryptData(cryptographyProvider);
					await UpdateAsync(data, cancellationToken);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Takes the input <typeparamref name="WorkItemSubmissionData"/> instance and fixes its state on retrieval from the database.
		/// Useful for data encryption/decryption.
		/// </summary>
		/// <param name="instance">Instance to pre-initialize.</param>
		/// <returns>
		/// The altered instance.
		/// </returns>
		protected override WorkItemSubmissionData PreInitialize(WorkItemSubmissionData instance)
		{
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}

			if (!string.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted")) &&
				persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted") == Boolean.TrueString.ToUpperInvariant())
			{
				instance.DecryptData(cryptographyProvider);
			}

			return instance;
		}
	}
}
