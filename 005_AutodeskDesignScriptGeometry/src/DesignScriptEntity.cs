/*
 * Wraps a geometry-kernel host object (mEntity) so that scripts can use it, and defines the
 * lifecycle that Edge, Ellipse and other derived types follow. The host is either passed in
 * directly or created lazily through HostImpl, first from the stored constructor delegate and then
 * from InitHost. Explicit disposal releases the host at once. The finalizer path only queues the
 * entity with HostFactory, and constructing a new entity then flushes that queue. The class also
 * supplies cached hash codes, host-based equality, tessellation forwarding with the current scale
 * factor, and warnings when length arguments fall outside the modeller's extents.
 */
using Autodesk.DesignScript.Geometry.Core;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using DynamoServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.DesignScript.Geometry.Properties;
using System.Threading;
using System.Runtime.CompilerServices;
using LibG.Interface;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// DesignScriptEntity is the root of all geometry and topology entities in Autodesk.Geometry.
    /// </summary>
    [SupressImportIntoVM]
    public abstract class DesignScriptEntity : IDisposable, IGraphicItem, IInstanceableGraphicItem
    {
        /// <summary>
        /// Tags are created on first read and are kept in a weak table keyed by this entity, so
        /// they live only as long as the entity does.
        /// </summary>
        [SupressImportIntoVM]
        public Autodesk.DesignScript.Geometry.Core.EntityTags Tags
        {
            get { return tags.GetOrCreateValue(this); }
        }

        private static readonly ConditionalWeakTable<DesignScriptEntity, Autodesk.DesignScript.Geometry.Core.EntityTags> tags =
            new ConditionalWeakTable<DesignScriptEntity, Autodesk.DesignScript.Geometry.Core.EntityTags>();

        /// <summary>
        /// Marks the childGeometry as a child
        /// </summary>
        internal T Track<T>(T childGeometry) where T: DesignScriptEntity
        {
            // Parenting is stored only in the child's tags. The child is returned unchanged so
            // that calls can be chained inside wrapping expressions.
            childGeometry.Tags.Parent = this;
            return childGeometry;
        }

        /// <summary>
        /// Makes the child geometries children of this
        /// </summary>
        internal IEnumerable<T> Track<T>(IEnumerable<T> childGeometries) where T : DesignScriptEntity
            => childGeometries.Select(x => Track<T>(x));
        

        /// <summary>
        /// Makes the child geometries children of this
        /// </summary>
        internal T[] Track<T>(T[]  childGeometries) where T : DesignScriptEntity
            => childGeometries.Select(x => Track<T>(x)).ToArray();

        /// <summary>
        /// Holds the wrapped host. It is null until InitEntity runs, and again after Dispose.
        /// </summary>
        protected internal IDesignScriptEntity mEntity; //reference to someone, this may be Point, Line, Locate Edge etc
        /// <summary>
        /// Deferred factory that HostImpl uses to create the host on first access. Dispose clears
        /// it.
        /// </summary>
        protected Func<IDesignScriptEntity> mConstructor;

        /// <summary>
        /// Upper and lower modeller extents, in model units after division by scaleFactor.
        /// </summary>
        private const double AsmModelerUpperExtent = 10000d;
        private const double AsmModelerLowerExtent = 0.0001;

        #region Constructors

        /// <summary>
        /// Stores the factory instead of building the host, so the host is created only when
        /// HostImpl is first read.
        /// </summary>
        internal DesignScriptEntity(Func<IDesignScriptEntity> constructor)
        {
            mConstructor = constructor;
            constructorThreadId = Thread.CurrentThread.ManagedThreadId;
            HostFactory.Instance.clearPendingDisposals();
        }

        internal DesignScriptEntity(IDesignScriptEntity entity)
        {
            InitEntity(entity);
        }

        /// <summary>
        /// Leaves mEntity null and constructorThreadId at its default until InitEntity runs, which
        /// makes HostImpl fall back to InitHost.
        /// </summary>
        internal DesignScriptEntity()
        {
        }

        #endregion

        /// <summary>
        /// Last resort for HostImpl when no host and no constructor exist. It throws unless a
        /// derived type overrides it.
        /// </summary>
        protected virtual IDesignScriptEntity InitHost()
        {
            throw new InvalidOperationException("init host must be overriden");
        }

        internal void InitEntity(IDesignScriptEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("host", Properties.Resources.NullIDesignScriptEntityException);
            }
            // A host can belong to only one wrapper. An already-owned host is rejected so that two
            // wrappers never dispose the same host.
            if (entity.Owner != null)
            {
                throw new ArgumentException(Properties.Resources.OwnerExistingException, "host");
            }

            this.mEntity = entity;
            this.mEntity.SetOwner(this);
            // Records the creating thread so that Dispose can flag disposal from another thread.
            // Creating an entity also flushes hosts queued for disposal by finalizers.
            constructorThreadId = Thread.CurrentThread.ManagedThreadId;
            HostFactory.Instance.clearPendingDisposals();
        }

        /// <summary>
        /// Called to manually release memory on the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DesignScriptEntity()
        {
            Dispose(false);
        }

        internal int constructorThreadId;
        internal bool disposedWrongThread = false;

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first explicit one. The finalizer path
            // never sets IsDisposed.
            if (IsDisposed)
                return;
            
            if (disposing)
            {
                // Disposal from another thread still proceeds. It is only recorded in
                // disposedWrongThread.
                if (constructorThreadId != Thread.CurrentThread.ManagedThreadId)
                {
                    disposedWrongThread = true;
                }

                this.mEntity?.Dispose();
                this.mEntity = null;
                this.mConstructor = null;
                IsDisposed = true;
            }
            else
            {
                // On the finalizer thread the host is not released here. It is handed to
                // HostFactory, and any exception is swallowed so the finalizer cannot throw.
                try
                {
                    HostFactory.Instance.MarkDSEntityForDisposal(this);
                }
                catch (Exception )
                {
                }
            }
        }

        internal bool IsDisposed { get; set; }

        /// <summary>
        /// One builder is kept per thread and cleared on each GetBuilder call, so a caller must
        /// read its text before anything on the same thread calls GetBuilder again.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder _sb;

        internal static StringBuilder GetBuilder()
        {
            StringBuilder builder = _sb ?? (_sb = new StringBuilder(256));
            builder.Clear();
            return builder;
        }

        internal virtual void AppendTo(StringBuilder builder)
        {
        }

        public override string ToString()
        {
            // Relies on mEntity being set. After Dispose, or before a lazy host is created,
            // mEntity is null and this call fails.
            return this.mEntity.ToString();
        }

        private int? mHashCode;

        /// <summary>
        /// Compute hash code for a IDesignScriptEntity.  Derived class are allowed to override this function to afford a more appropriate hash code.
        /// </summary>
        public sealed override int GetHashCode()
        {
            // The hash is computed once and cached, so later changes to mEntity do not change it.
            if (!mHashCode.HasValue)
                mHashCode = ComputeHashCode();
            return mHashCode.Value;
        }

        public sealed override bool Equals(Object obj)
        {
            // Equals(object) is sealed and forwards to the virtual Equals(DesignScriptEntity),
            // which derived types may override.
            if (Object.ReferenceEquals(this, obj))
                return true;
            var dsentity = obj as DesignScriptEntity;
            if (dsentity == null)
                return false;
            return Equals(dsentity);
        }


        /// <summary>
        /// Evaluate for Display
        /// </summary>
        public virtual void Tessellate(IRenderPackage package,
            TessellationParameters parameters)
        {
            // With a pending constructor, HostImpl forces the host to be created before drawing.
            // Without one, only an existing mEntity is used, and nothing is drawn if it does not
            // implement IGraphicItem.
            if (!((this.mConstructor != null ? this.HostImpl : this.mEntity) is IGraphicItem host))
                return;
            // The shared scale factor is written into the caller's parameters before they reach
            // the host.
            parameters.ScaleFactor = scaleFactor;
            host.Tessellate(package, parameters);
        }

        /// <summary>
        /// Display Information for Dynamo (antialising, etc.)
        /// </summary>
        public virtual Guid BaseTessellationGuid
        {
            get
            {
                // A fixed Guid is returned when the host cannot be instanced.
                if (!(this.mEntity is IInstanceableGraphicItem host))
                    return new Guid("0CCF1293-E524-416D-8A2D-E57C0B4737E9");
                return host.BaseTessellationGuid;
            }
        }

        /// <summary>
        /// Display Information for Dynamo (antialising, etc.)
        /// </summary>
        public virtual bool InstanceInfoAvailable
        {
            get
            {
                return this.mEntity is IInstanceableGraphicItem host && host.InstanceInfoAvailable;
            }
        }

        /// <summary>
        /// Store tessellation information
        /// </summary>
        void IInstanceableGraphicItem.AddBaseTessellation(IInstancingRenderPackage package,
            TessellationParameters parameters)
        {
            if (!(this.mEntity is IInstanceableGraphicItem host))
                return;
            parameters.ScaleFactor = scaleFactor;
            host.AddBaseTessellation(package, parameters);
        }

        /// <summary>
        /// Store instance information
        /// </summary>
        void IInstanceableGraphicItem.AddInstance(IInstancingRenderPackage package,
            TessellationParameters parameters, string labelKey)
        {
            if (!(this.mEntity is IInstanceableGraphicItem host))
                return;
            parameters.ScaleFactor = scaleFactor;
            host.AddInstance(package, parameters, labelKey);
        }

        /// <summary>
        /// The keys are exactly the values RecommendedScaleFactor can produce: 10 raised to -2, 0,
        /// 2 or 4.
        /// </summary>
        private static Dictionary<double, string> scaleRanges = new Dictionary<double, string>
            {
                { 0.01, "Small"},
                { 1.0, "Medium"},
                { 100.0, "Large"},
                { 10000.0, "Extra Large"},
            };

        /// <summary>
        /// This method returns a human readable scale factor, a low extent and a high extent. The 
        /// extents are indicative, and in meters for standard 1.0 scale factor.
        /// </summary>
        private static (string scale, double low, double high) RecommendedScaleFactor(double input)
        {
            // The exponent stays 0, meaning "Medium", when the scaled input lies strictly between
            // the two extents.
            double num = 0.0;
            double value = input / scaleFactor;
            if (value >= AsmModelerUpperExtent)
            {
                // Example with scaleFactor 1 and input 50000: 50000/10000 = 5, log10 ≈ 0.699,
                // ceiling 1, rounded to the even value 2, giving tensFactor 100, "Large", low 0.01
                // and high 1000000.
                double num2 = input / AsmModelerUpperExtent;
                double num3 = Math.Log10(num2);
                // For an exact power of ten the exponent is moved up by one, so an input of 10000
                // gives exponent 1 rather than 0.
                if (num3 % 1 == 0)
                {
                    num3++;
                }

                num = Math.Ceiling(num3);
            }
            else if (value <= AsmModelerLowerExtent)
            {
                double num4 = input / AsmModelerLowerExtent;
                double num5 = Math.Log10(num4);
                if (num5 % 1 == 0)
                {
                    num5--;
                }

                num = Math.Floor(num5);
            }

            // Odd exponents are pushed away from zero to the next even value, for example 1 to 2
            // and -3 to -4.
            if (num % 2 != 0)
            {
                num = num > 0.0 ? (num + 1.0) : (num - 1.0);
            }

            // Clamping to [-2, 4] keeps the exponent among the dictionary keys, since both bounds
            // are even.
            if (num < -2.0)
            {
                num = -2.0;
            }

            if (num > 4.0)
            {
                num = 4.0;
            }

            double tensFactor = Math.Pow(10.0, num);

            return (
                scale: scaleRanges[tensFactor], 
                low: tensFactor * AsmModelerLowerExtent, 
                high: tensFactor * AsmModelerUpperExtent
            );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double AbsMax(double a, double b)
        {
            return Math.Max(Math.Abs(a), Math.Abs(b));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void CheckArgsForAsmExtents(List<double> args)
        {
            // Only the largest magnitude is checked. An empty list makes Max throw.
            CheckArgsForAsmExtents(args.Max(Math.Abs));
        }

        /// <summary>
        /// Check if argument types violate modelling tolerances
        /// in ASM, and communicate to the user
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void CheckArgsForAsmExtents(double a, double b)
        {
            CheckArgsForAsmExtents(AbsMax(a, b));
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void CheckArgsForAsmExtents(double a, double b, double c)
        {
            CheckArgsForAsmExtents(AbsMax(a, AbsMax(b, c)));
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void CheckArgsForAsmExtents(double value)
        {
            // Only the upper extent is tested here. Small values are never reported. Example: with
            // scaleFactor 1, a radius of 20000 gives 20000 ≥ 10000, so a warning is logged.
            var asmValue = Math.Abs(value) / scaleFactor;
            if (asmValue >= AsmModelerUpperExtent)
            {
                ReportExtentViolation(Math.Abs(value));
            }
        }
        /// <summary>
        /// Kept out of line so that the inlined checks stay small on the common path where no
        /// violation occurs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReportExtentViolation(double input)
        {
            (string scale, double low, double high) = RecommendedScaleFactor(input);
            string message;
            if (low > 1e8)
            {
                message = Resources.ModelerExtentsExceeded;
            }
            else
            {
                message = string.Format(
                    Resources.OutsideAllowableModelingRange, 
                    scale.ToString(CultureInfo.CurrentUICulture), 
                    low.ToString(CultureInfo.CurrentUICulture), 
                    high.ToString("N0", CultureInfo.CurrentUICulture)
                );
            }

            // The violation is only logged as an info message. The calling operation continues.
            LogWarningMessageEvents.OnLogInfoMessage(message);
        }

        protected virtual bool Equals(DesignScriptEntity dsentity)
        {
            // Entities without a host are never equal to another object. Two distinct hosts count
            // as equal when their hash codes match.
            return ((this.mEntity != null) && (
                (this.mEntity == dsentity.mEntity) ||
                (dsentity.mEntity != null && this.mEntity.GetHashCode() == dsentity.mEntity.GetHashCode())));
        }

        protected virtual int ComputeHashCode()
        {
            var result = this.mEntity?.GetHashCode() ?? 0;
            // A zero or missing host hash falls back to object identity.
            return result != 0 ? result : base.GetHashCode();
        }

        /// <summary>
        /// This is scale factor used to cover the difference between Document and WorldCoordinates
        /// </summary>
        public static double scaleFactor => HostFactory.Instance.ScaleFactor;

        internal virtual IDesignScriptEntity HostImpl
        {
            get
            {
                // The constructor delegate is tried first, then InitHost. After Dispose both are
                // gone, so a base-class InitHost throws.
                if (mEntity == null && mConstructor != null)
                    InitEntity(mConstructor());
                if (mEntity == null)
                    InitEntity(InitHost());

                return mEntity;
            }
        }
    }
}
