/*
 * Gives the library optional access to an external voxel database that is loaded by reflection at
 * run time. Instance.Connect builds a StubVoxelDB, whose static, lazily cached properties load the
 * VoxelDB assembly, find the VoxelDB.VoxelDB type, get its instance through a static GetInstance
 * call and look up each method by name. Every public call checks IsPresent and goes through
 * _tryInvokeMethod, so a missing assembly, type, instance or method turns the call into a no-op
 * instead of an error. The cached reflection objects are static and shared by every StubVoxelDB,
 * while IsPresent belongs to each object.
 */
using System;
using System.Reflection;

namespace AnalyticalVolumes
{
    namespace VoxelDB
    {
        internal static class Instance
        {
            /// <summary>
            /// Replaces any earlier Connection with a new stub created with create set to true; the
            /// earlier one is not disposed here.
            /// </summary>
            public static void Connect()
            {
                Connection = StubVoxelDB.Connect(true);
            }

            /// <summary>
            /// Relies on Connect having run, since Connection is only assigned there.
            /// </summary>
            public static void Dispose()
            {
                Connection.Dispose();
            }

            /// <summary>
            /// True only after Connect, and only if the VoxelDB assembly loaded when that stub was
            /// built; it does not check that the type, instance or methods were found.
            /// </summary>
            public static bool IsConnected
            {
                get { return Connection != null && Connection.IsPresent; }
            }

            public static IVoxelDB Connection { get; private set; }

            private class StubVoxelDB : IVoxelDB // private: not visible outside Instance
            {
                // if LibVoxelDB and TVoxelDB are not found, then the return value is null and callers will silently fail
                // making this a stub class
                #region Class Fields
                private static Assembly LibVoxelDB_ = null;
                private static Type TVoxelDB_ = null;
                private static Object VoxelDB_ = null;
                private static MethodInfo ConnectMethod_ = null;
                private static MethodInfo DisposeMethod_ = null;
                private static MethodInfo SetVoxelizedBoundingSpaceMethod_ = null;
                private static MethodInfo SetVoxelLevelMethod_ = null;
                private static MethodInfo SetVoxelLabelMethod_ = null;
                private static MethodInfo SetVoxelOrientationMethod_ = null;
                private static MethodInfo PlaceMarkerMethod_ = null;
                #endregion
                #region Class Properties
                private static Assembly LibVoxelDB
                {
                    get
                    {
                        // A failed load leaves the field null, so the next access tries again; any
                        // exception is swallowed.
                        if (null == LibVoxelDB_)
                        {
							try {LibVoxelDB_ = AppDomain.CurrentDomain.Load("VoxelDB");} catch {}
                        }
                        return LibVoxelDB_;
                    }
                }
                private static Type TVoxelDB
                {
                    get
                    {
                        if (null == TVoxelDB_)
                        {
							// When the assembly is null this call throws, the catch swallows it
							// and the type stays null; the same null-and-catch chain carries
							// through every property below, so one missing link leaves all later
							// ones null.
							try {TVoxelDB_ = LibVoxelDB.GetType("VoxelDB.VoxelDB");} catch {}
                        }
                        return TVoxelDB_;
                    }
                }
                private static Object VoxelDB
                {
                    get
                    {
                        if (null == VoxelDB_)
                        {
							// Invokes a static GetInstance on the type with a null target and no
							// arguments; the returned object is the instance every reflected
							// method below is invoked on.
							try {VoxelDB_ = TVoxelDB.InvokeMember("GetInstance", BindingFlags.InvokeMethod, null, null, null);}
							catch {}
                        }
                        return VoxelDB_;
                    }
                }
                private static MethodInfo ConnectMethod
                {
                    get
                    {
                        if (null == ConnectMethod_)
                        {
							try {ConnectMethod_ = TVoxelDB.GetMethod("Connect");} catch {}
                        }
                        return ConnectMethod_;
                    }
                }
                private static MethodInfo DisposeMethod
                {
                    get
                    {
                        if (null == DisposeMethod_)
                        {
							try {DisposeMethod_ = TVoxelDB.GetMethod("Dispose");} catch {}
                        }
                        return DisposeMethod_;
                    }
                }
                private static MethodInfo SetVoxelizedBoundingSpaceMethod
                {
                    get
                    {
                        if (null == SetVoxelizedBoundingSpaceMethod_)
                        {
							try {SetVoxelizedBoundingSpaceMethod_ = TVoxelDB.GetMethod("SetVoxelizedBoundingSpace");} catch {}
                        }
                        return SetVoxelizedBoundingSpaceMethod_;
                    }
                }
                private static MethodInfo SetVoxelLevelMethod
                {
                    get
                    {
                        if (null == SetVoxelLevelMethod_)
                        {
							try {SetVoxelLevelMethod_ = TVoxelDB.GetMethod("SetVoxelLevel");} catch {}
                        }
                        return SetVoxelLevelMethod_;
                    }
                }
                private static MethodInfo SetVoxelLabelMethod
                {
                    get
                    {
                        if (null == SetVoxelLabelMethod_)
                        {
							try {SetVoxelLabelMethod_ = TVoxelDB.GetMethod("SetVoxelLabel");} catch {}
                        }
                        return SetVoxelLabelMethod_;
                    }
                }
                private static MethodInfo SetVoxelOrientationMethod
                {
                    get
                    {
                        if (null == SetVoxelOrientationMethod_)
                        {
							try {SetVoxelOrientationMethod_ = TVoxelDB.GetMethod("SetVoxelOrientation");} catch {}
                        }
                        return SetVoxelOrientationMethod_;
                    }
                }
                private static MethodInfo PlaceMarkerMethod
                {
                    get
                    {
                        if (null == PlaceMarkerMethod_)
                        {
							try {PlaceMarkerMethod_ = TVoxelDB.GetMethod("PlaceMarker");} catch {}
                        }
                        return PlaceMarkerMethod_;
                    }
                }
                #endregion

                public static IVoxelDB Connect(bool create = false)
                {
                    return new StubVoxelDB(create);
                }

                // IDisposable
                public void Dispose()
                {
                    // Invokes the external Dispose first, then drops the assembly, type, instance
                    // and the Connect, Dispose and bounding-space methods so a later Connect
                    // resolves them again; IsPresent set to false makes every later call on this
                    // object a no-op.
                    if (IsPresent)
                        _tryInvokeMethod(DisposeMethod, VoxelDB);
                    SetVoxelizedBoundingSpaceMethod_ = null;
                    DisposeMethod_ = null;
                    ConnectMethod_ = null;
                    VoxelDB_ = null;
                    TVoxelDB_ = null;
                    LibVoxelDB_ = null;
                    IsPresent = false;
                }

                public void SetVoxelizedBoundingSpace(double xmin, double ymin, double zmin,
                    double xmax, double ymax, double zmax, double voxelsize)
                {
                    if (IsPresent) _tryInvokeMethod(SetVoxelizedBoundingSpaceMethod, VoxelDB, xmin, ymin, zmin, xmax, ymax, zmax, voxelsize);
                }

                public void SetVoxelLabel(int id, string label)
                {
                    if (IsPresent) _tryInvokeMethod(SetVoxelLabelMethod, VoxelDB, id, label);
                }

                public void SetTurnPointVoxel(int id)
                {
                    // These five helpers only forward a fixed level to SetVoxelLevel, so they
                    // share its presence check and its reflected call.
                    if (IsPresent) SetVoxelLevel(id, 4);
                }

                public void SetExteriorBoundingVoxel(int id)
                {
                    if (IsPresent) SetVoxelLevel(id, 3);
                }

                public void SetInteriorBoundingVoxel(int id)
                {
                    if (IsPresent) SetVoxelLevel(id, 2);
                }

                public void SetVirtualBoundingVoxel(int id)
                {
                    if (IsPresent) SetVoxelLevel(id, 1);
                }

                public void SetSpaceVoxel(int id)
                {
                    if (IsPresent) SetVoxelLevel(id, 0);
                }

                public void SetVoxelLevel(int id, int level)
                {
                    if (IsPresent) _tryInvokeMethod(SetVoxelLevelMethod, VoxelDB, id, level);
                }
                /// <summary>
                /// Uses the same method, found by the name SetVoxelLabel alone, as the string
                /// overload; if that method can't take an int, Invoke throws and _tryInvokeMethod
                /// swallows the exception.
                /// </summary>
                public void SetVoxelLabel(int id, int level)
                {
                    if (IsPresent) _tryInvokeMethod(SetVoxelLabelMethod, VoxelDB, id, level);
                }

                public void SetVoxelOrientation(int id, double xDir, double yDir, double zDir)
                {
                    if (IsPresent) _tryInvokeMethod(SetVoxelOrientationMethod, VoxelDB, id, xDir, yDir, zDir);
                }

                public void PlaceMarker(string name)
                {
                    if (IsPresent) _tryInvokeMethod(PlaceMarkerMethod, VoxelDB, name);
                }

                // private constructor
                private StubVoxelDB(bool create = false)
                {
                    // Presence is judged only by whether the assembly loaded; if the Connect
                    // method or the instance can't be found, the connect call is skipped silently.
                    IsPresent = null != LibVoxelDB;
                    if (IsPresent) _tryInvokeMethod(ConnectMethod, VoxelDB, create);
                }

                /// <summary>
                /// Returns the invoked method's result, or null when the method or instance is null
                /// or the call throws; exceptions raised inside the target are swallowed too, so
                /// callers can't tell a failure from a null result.
                /// </summary>
                private static Object _tryInvokeMethod(MethodInfo method, Object instance, params Object[] parameters)
                {
                    Object result = null;
                    if (method != null && instance != null)
                        try
                        {
                            result = method.Invoke(instance, parameters);
                        }
                        catch
                        {
                        }
                    return result;
                }

                #region Class Properties
                public bool IsPresent { get; private set; }
                #endregion
            }
        }
    }
}
