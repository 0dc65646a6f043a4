/*
 * Records the packages collected for one server during an operation execution, with all writes
 * made inside a single database transaction. The transaction is opened in the constructor and
 * committed only when the object is disposed. Each method checks its required names and then
 * forwards to a ServerPackages database call, keyed by the server from the operation context. The
 * returned tasks are passed straight through, so callers must let them finish before disposing,
 * which commits the work.
 */
using System;
using Privobex.Extensibility.Operations;
using Privobex.Otter.Data;
using Privobex.Serialization;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class OtterServerCollectionContext : ServerCollectionContext
    {
        private readonly OperationExecutionContext operationContext;
        /// <summary>
        /// Each instance owns its own context, and the transaction on it begins in the constructor.
        /// </summary>
        private DB.Context db = new DB.Context();
        /// <summary>
        /// Set after the first commit, so a repeated Dispose does not commit or dispose the context
        /// again.
        /// </summary>
        private bool disposed;

        public OtterServerCollectionContext(OperationExecutionContext operationContext)
        {
            this.operationContext = operationContext;
            this.db.BeginTransaction();
        }

        public override System.Threading.Tasks.Task ClearAllPackagesAsync(string packageType)
        {
            if (string.IsNullOrEmpty(packageType))
                throw new ArgumentNullException("packageType");

            // Passes a null package name and creator role, unlike DeletePackageAsync, which passes
            // the name it is given.
            return this.db.ServerPackages_DeletePackagesAsync(
                serverId: this.operationContext.ServerId,
                packageType: packageType,
                packageName: null,
                creatorRoleId: null
            );
        }
        public override System.Threading.Tasks.Task CreateOrUpdatePackageAsync(string packageType, string packageName, string packageVersion, string packageUrl)
        {
            if (string.IsNullOrEmpty(packageType))
                throw new ArgumentNullException("packageType");
            if (string.IsNullOrEmpty(packageName))
                throw new ArgumentNullException("packageName");

            // The execution id and server role id are recorded as the source of the package;
            // version and URL are not checked and may be null.
            return this.db.ServerPackages_CreateOrUpdatePackageAsync(
                serverId: this.operationContext.ServerId,
                packageType: packageType,
                packageName: packageName,
                packageVersion: packageVersion,
                executionId: this.operationContext.ExecutionId,
                packageUrl: packageUrl,
                creatorRoleId: this.operationContext.ServerRoleId,
                extendedData: null
            );
        }
        public override System.Threading.Tasks.Task CreateOrUpdateUniversalPackageAsync(string packageType, string packageName, string packageVersion, string packageUrl, CollectedUniversalPackageData data)
        {
            if (string.IsNullOrEmpty(packageType))
                throw new ArgumentNullException("packageType");
            if (string.IsNullOrEmpty(packageName))
                throw new ArgumentNullException("packageName");

            // Any collected extra data is stored as persisted XML, and a null value stores null.
            return this.db.ServerPackages_CreateOrUpdatePackageAsync(
                serverId: this.operationContext.ServerId,
                packageType: packageType,
                packageName: packageName,
                packageVersion: packageVersion,
                executionId: this.operationContext.ExecutionId,
                packageUrl: packageUrl,
                creatorRoleId: this.operationContext.ServerRoleId,
                extendedData: data != null ? Persistence.SerializeToPersistedObjectXml(data) : null
            );
        }
        public override System.Threading.Tasks.Task DeletePackageAsync(string packageType, string packageName)
        {
            if (string.IsNullOrEmpty(packageType))
                throw new ArgumentNullException("packageType");
            if (string.IsNullOrEmpty(packageName))
                throw new ArgumentNullException("packageName");

            // Deletes by type and name, with no creator role filter passed.
            return this.db.ServerPackages_DeletePackagesAsync(
                serverId: this.operationContext.ServerId,
                packageType: packageType,
                packageName: packageName,
                creatorRoleId: null
            );
        }
        protected override void Dispose(bool disposing)
        {
            // The commit happens only on an explicit Dispose, not on the finalizer path, and only
            // once.
            if (disposing && !this.disposed)
            {
                // Commit runs before the context is disposed, so everything written since the
                // constructor is saved together.
                this.db.CommitTransaction();
                this.db.Dispose();

                this.disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
