using System;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// Creates a new DAO for a data object type on every call. All DAOs share the connection of the
    /// one connection provider; disposing a DAO only marks that connection for a refetch.
    /// </summary>
    public class DaoFactory : IDaoFactory
    {
        private readonly IConnectionProvider connectionProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="DaoFactory"/> class.
        /// </summary>
        /// <param name="connectionProvider">The provider of the database connection.</param>
        /// <param name="cryptographyProvider">Encrypts and decrypts the protected columns.</param>
        /// <param name="persistenceProvider">Holds the WorkTasks_IsSQLiteDataEncrypted setting the DAOs read.</param>
        public DaoFactory(IConnectionProvider connectionProvider, ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
        {
            this.connectionProvider = connectionProvider;
            this.cryptographyProvider = cryptographyProvider;
            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Creates the DAO for <typeparamref name="T"/>: the type's own DAO class where there is one
        /// (callers cast to it), otherwise a <see cref="DefaultDao{T}"/>.
        /// </summary>
        /// <typeparam name="T">The data object type.</typeparam>
        /// <returns>A new DAO.</returns>
        public IDao<T> CreateDao<T>() where T : IDataObject
        {
            Type type = typeof(T);
            object dao;
            if (type == typeof(FillFormData))
            {
                dao = new FormDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(FormAttachmentData))
            {
                dao = new FormAttachmentDao(this.connectionProvider);
            }
            else if (type == typeof(FormGridData))
            {
                dao = new FormGridDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(FormLinkData))
            {
                dao = new FormLinkDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(FormLookupData))
            {
                dao = new FormLookupDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(FormPageDefaultsData))
            {
                dao = new FormPageDefaultsDao(this.connectionProvider);
            }
            else if (type == typeof(FormSubmissionData))
            {
                dao = new FormSubmissionDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(FormsCustomFileData))
            {
                dao = new FormsCustomFilesDao(this.connectionProvider);
            }
            else if (type == typeof(QueueWorkItemData))
            {
                dao = new QueueWorkItemDao(this.connectionProvider);
            }
            else if (type == typeof(WorkItemData))
            {
                dao = new WorkItemDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(WorkItemSubmissionData))
            {
                dao = new WorkItemSubmissionDao(this.connectionProvider, this.cryptographyProvider, this.persistenceProvider);
            }
            else if (type == typeof(DatabaseVersionData))
            {
                dao = new DatabaseVersionDao(this.connectionProvider);
            }
            else
            {
                // CreateDao only knows T as an IDataObject, so the generic DAO is closed over it by
                // reflection; a type that is no GenericData with a public parameterless constructor
                // throws here.
                dao = Activator.CreateInstance(typeof(DefaultDao<>).MakeGenericType(type), this.connectionProvider);
            }

            return (IDao<T>)dao;
        }
    }
}
