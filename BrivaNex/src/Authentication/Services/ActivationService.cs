/*
 * Authenticates users and activates or authenticates products by calling into Activation.dll,
 * which it loads at run time through reflection from the application base directory.
 * LoadActivationAssembly runs once per service instance and fills three shared fields: the
 * assembly, the first exported type with a name-matching public method, and an instance of that
 * type if one can be built. BasicAuth, ProductActivation and ProductAuthentication each find their
 * target method by name, size an argument array to its parameter list, invoke it, and read
 * success, error text and returned data back from the by-ref slots. Both product calls run
 * BasicAuth first and pass its ClientID on to the product method. The demo methods go through
 * InvokeActivationMethod with fixed argument arrays. Every public method catches exceptions and
 * returns AuthenticationResult.Failure instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BrivaNex.Authentication.Models;

namespace BrivaNex.Authentication.Services
{
    /// <summary>
    /// Service for authentication with the license management API
    /// Uses reflection to load the legacy Activation.dll
    /// </summary>
    public class ActivationService : IActivationService
    {
        /// <summary>
        /// Set once by LoadActivationAssembly, and its non-null value is what makes later loads
        /// return early. If the class search then fails, it stays set while _activationClass stays
        /// null, so later calls do not retry and callers hit their own null-class checks.
        /// </summary>
        private System.Reflection.Assembly? _activationAssembly;
        /// <summary>
        /// The first type in the assembly whose public methods match the name filter. Every caller
        /// checks it for null after loading.
        /// </summary>
        private Type? _activationClass;
        /// <summary>
        /// Built with the type's parameterless constructor. It stays null if construction throws,
        /// and then only static methods can be invoked.
        /// </summary>
        private object? _activationInstance;

        /// <summary>
        /// Loads the assembly and picks the activation type. Any failure inside is rethrown as an
        /// InvalidOperationException that wraps the original exception.
        /// </summary>
        private void LoadActivationAssembly()
        {
            // The assembly field is the only guard, so a second call does no work even if the
            // first call found no class.
            if (_activationAssembly != null)
                return;

            try
            {
                // Resolved against the application base directory rather than the current working
                // directory, so the result does not depend on where the process was started.
                string activationDllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Activation.dll");
                
                // Checking first gives a message that includes the full path. The outer catch
                // still wraps this into the "Failed to load" exception.
                if (!File.Exists(activationDllPath))
                {
                    throw new System.IO.FileNotFoundException($"Activation.dll not found at: {activationDllPath}");
                }

                // LoadFrom keeps the load context of that path. Once loaded, the assembly cannot
                // be unloaded from the domain.
                _activationAssembly = System.Reflection.Assembly.LoadFrom(activationDllPath);

                // Try to find the activation class
                var types = _activationAssembly.GetTypes();
                
                // Types are tested in GetTypes order and the first match wins. The test is a
                // case-insensitive substring check, so a type with a method named GetProductKey
                // qualifies through "product".
                foreach (var type in types)
                {
                    var methods = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
                    
                    // Look for class that has activation-related methods
                    var hasAuthMethods = methods.Any(m => 
                        m.Name.ToLower().Contains("auth") || 
                        m.Name.ToLower().Contains("basic") || 
                        m.Name.ToLower().Contains("demo") ||
                        m.Name.ToLower().Contains("product") ||
                        m.Name.ToLower().Contains("activation"));
                    
                    // Breaking here keeps the earliest qualifying type, even if a later type would
                    // fit better.
                    if (hasAuthMethods)
                    {
                        _activationClass = type;
                        break;
                    }
                }
                
                // Reached when no type matched. The exception is caught below and wrapped.
                if (_activationClass == null)
                {
                    throw new System.InvalidOperationException($"Could not find activation class with auth-related methods in Activation.dll");
                }
                
                try
                {
                    // Fails for types without a public parameterless constructor, such as static
                    // classes. That failure is swallowed, leaving the instance null so that static
                    // methods can still be used.
                    _activationInstance = Activator.CreateInstance(_activationClass);
                }
                catch (Exception)
                {
                    // If we can't create an instance, some methods might be static
                    // We'll try both, so this isn't fatal
                }
            }
            catch (System.Exception ex)
            {
                // Wraps the file-not-found error, the no-class error and any GetTypes or LoadFrom
                // failure, keeping the original as InnerException.
                throw new System.InvalidOperationException($"Failed to load Activation.dll: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Finds a method by name, trying instance bindings first and then static ones. It passes
        /// the caller's array straight to Invoke, so by-ref outputs are written back into that same
        /// array, which the demo methods read afterwards.
        /// </summary>
        private object? InvokeActivationMethod(string methodName, params object[] parameters)
        {
            LoadActivationAssembly();
            
            // Guards against the case where an earlier load set the assembly but found no class.
            if (_activationClass == null)
                throw new System.InvalidOperationException("Activation class not loaded");

            // Try to find the method with different binding flags
            var bindingFlags = new[] {
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
            };

            // Instance binding is tried first. An instance method only runs here when an instance
            // exists; otherwise the static pass cannot find it and the method ends in
            // MethodAccessException.
            foreach (var flags in bindingFlags)
            {
                // An exact-name lookup. If the name is overloaded, GetMethod throws
                // AmbiguousMatchException, which propagates to the caller.
                var method = _activationClass.GetMethod(methodName, flags);
                if (method == null)
                {
                    // Try to find method by name only
                    var methods = _activationClass.GetMethods(flags);
                    // The case-insensitive fallback takes the first method with that name,
                    // regardless of its parameter list.
                    method = methods.FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase));
                }

                if (method != null)
                {
                    var isStatic = method.IsStatic;
                    // Static methods get a null target, as Invoke requires.
                    var target = isStatic ? null : (object?)_activationInstance;

                    // Skips to the static pass instead of invoking an instance method with no
                    // object.
                    if (!isStatic && _activationInstance == null)
                    {
                        continue; // Try next binding flags
                    }

                    // Writes the argument type names to the console, with "null" for empty slots,
                    // ahead of the call.
                    System.Console.WriteLine($"Provided {parameters.Length} parameters: [{string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"))}]");
                    
                    // Debug: Log which instance/static we're using
                    System.Console.WriteLine($"Invoking {methodName} as {(isStatic ? "static" : "instance")} method");

                    try
                    {
                        // Exceptions thrown inside the target arrive wrapped in
                        // TargetInvocationException and are rethrown unchanged, so callers see the
                        // wrapper's message.
                        return method.Invoke(target, parameters);
                    }
                    catch (System.Exception)
                    {
                        // Re-throw to see the actual error
                        throw;
                    }
                }
            }

            // If we get here, method was not found with any binding flags
            var availableMethods = string.Join(", ", _activationClass.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static).Select(m => m.Name));
            // Lists every public method name in the message to help match the expected name.
            throw new System.MethodAccessException($"Method '{methodName}' not found. Available methods: {availableMethods}");
        }

        /// <summary>
        /// Looks up BasicAuth case-insensitively and fills three inputs plus default out slots. It
        /// reads success from slot 3 and, when present, data from slot 4 and an error from slot 5.
        /// </summary>
        public AuthenticationResult BasicAuth(string userID, string password)
        {
            try
            {
                // Does nothing after the first successful load, but it lets BasicAuth be called
                // first.
                LoadActivationAssembly();
                
                // Covers the case where the assembly loaded but no class matched.
                if (_activationClass == null)
                    return AuthenticationResult.Failure("Could not load activation class", "");

                // Find the method first
                var method = _activationClass.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name.Equals("BasicAuth", StringComparison.OrdinalIgnoreCase));
                
                // The first case-insensitive name match is used, so with overloads the one chosen
                // depends on reflection order.
                if (method == null)
                {
                    var availableMethods = string.Join(", ", _activationClass.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static).Select(m => m.Name).ToArray());
                    return AuthenticationResult.Failure($"BasicAuth method not found. Available methods: {availableMethods}", "");
                }

                // The parameter list sets the argument array's length and the type of each out
                // default.
                var parameters = method.GetParameters();
                System.Console.WriteLine($"BasicAuth method signature: {method.Name}({string.Join(", ", parameters.Select(p => $"{p.ParameterType.Name} {p.Name}"))})");
                
                // Prepare arguments: userID, password, installID, [ref/out] success, basicData, err
                var args = new object[parameters.Length];
                // Slots 0 to 2 are filled without checking the length, so the method must declare
                // at least three parameters. With fewer, the index throws and the outer catch
                // returns a "BasicAuth error" failure.
                args[0] = userID;
                args[1] = password;
                // A fixed install ID is passed here, since BasicAuth takes no installID argument
                // of its own.
                args[2] = "YOUR_INSTALL_ID"; // installID
                
                // out/ref parameters will be updated by the method
                // Parameters 3+ are out/ref parameters (success, basicData, err) - provide placeholders
                for (int i = 3; i < parameters.Length; i++)
                {
                    // Default values for out parameters
                    if (parameters[i].ParameterType == typeof(bool).MakeByRefType())
                        args[i] = false;
                    else if (parameters[i].ParameterType == typeof(string).MakeByRefType())
                        args[i] = "";
                    else
                        args[i] = null!;
                }

                // Static methods get a null target. Instance methods need the object created
                // during loading.
                var target = method.IsStatic ? null : (object?)_activationInstance;
                // Returns a failure rather than letting Invoke throw on a null target.
                if (!method.IsStatic && _activationInstance == null)
                    return AuthenticationResult.Failure("Instance method requires object instance but none created", "");

                // Invoke the method - out parameters will be updated in args
                method.Invoke(target, args);
                
                // Extract results from out parameters
                var success = (bool)args[3]; // pSuccess is at index 3
                // Optional data object returned through slot 4. ProductActivation and
                // ProductAuthentication later read its ClientID.
                var basicData = args.Length > 4 ? args[4] : null; // pBasicData
                // Slot 5 is read as the error text. A null or blank value leads to the default
                // message below.
                var err = args.Length > 5 ? args[5]?.ToString() : null;

                // Success comes only from the by-ref bool in slot 3. The cast just above throws if
                // that slot is not a bool, and the outer catch turns this into a failure.
                if (success)
                {
                    // Keeps the supplied credentials, password included, and attaches the returned
                    // data so that the product calls can reach it.
                    var result = AuthenticationResult.Success(new UserCredentials(userID, password), false);
                    if (basicData != null)
                        result.BasicData = basicData;
                    return result;
                }
                else
                {
                    // Falls back to a generic message when the library wrote no error text, for
                    // example when slot 5 stays "".
                    return AuthenticationResult.Failure(string.IsNullOrWhiteSpace(err) ? "Invalid User ID or password." : err, "");
                }
            }
            catch (System.Exception ex)
            {
                // Reports any exception as a failure. If Invoke threw, this is the
                // TargetInvocationException message, not the inner one.
                return AuthenticationResult.Failure($"BasicAuth error: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Runs BasicAuth, then calls ProductActivationTA. Input arguments are built for an
        /// 8-parameter signature or through a type-driven fallback, and the result is read from the
        /// first by-ref bool and from by-ref strings chosen by parameter name.
        /// </summary>
        public AuthenticationResult ProductActivation(string userID, string password, string installID)
        {
            try
            {
                // Activation is only tried after basic authentication succeeds, and the BasicAuth
                // failure is returned as it is.
                var basicAuthResult = BasicAuth(userID, password);
                if (!basicAuthResult.IsSuccess)
                    return basicAuthResult;

                // Already loaded by BasicAuth, so this returns at once.
                LoadActivationAssembly();
                
                if (_activationClass == null)
                    return AuthenticationResult.Failure("Could not load activation class", "");

                // Matched case-insensitively, and the first match wins.
                var method = _activationClass.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name.Equals("ProductActivationTA", StringComparison.OrdinalIgnoreCase));
                
                if (method == null)
                {
                    return AuthenticationResult.Failure($"ProductActivationTA method not found", "");
                }

                var parameters = method.GetParameters();
                // Logs full type names so that by-ref types, which end in "&", can be told apart
                // in the output.
                System.Console.WriteLine($"{method.Name} method signature: {method.Name}({string.Join(", ", parameters.Select(p => $"{p.ParameterType.FullName} {p.Name}"))})");
                
                // Get ClientID from BasicData - BasicData is a DataInfo class with ClientID property
                object? userIDValue = null;
                // The ClientID is read by reflection because the data object's type is not known
                // at compile time.
                if (basicAuthResult.BasicData != null)
                {
                    var clientIDProperty = basicAuthResult.BasicData.GetType().GetProperty("ClientID");
                    if (clientIDProperty != null)
                    {
                        // Returns null when the property holds null, which leads to the fallback
                        // below.
                        userIDValue = clientIDProperty.GetValue(basicAuthResult.BasicData);
                    }
                }
                
                // Fallback: use UserInfo.UserID or parameter userID
                if (userIDValue == null)
                {
                    // Order of choice is ClientID, then UserInfo.UserID, then the caller's userID.
                    // For example, ClientID 42 is passed on as "42".
                    userIDValue = basicAuthResult.UserInfo?.UserID ?? (object)userID;
                }

                // Try exact signature matching first, then fall back to flexible matching
                var args = new object[parameters.Length];
                // Marks the next input slot. Every slot from argIndex onward is later filled with
                // out defaults.
                int argIndex = 0;
                
                // Determine expected parameter types
                if (parameters.Length == 8)
                {
                    // 8-parameter version: method(string userID, short installID, byte location, byte timeout, string authenticationID, ...)
                    
                    // Parameter 0: userID (string)
                    if (argIndex < parameters.Length)
                    {
                        // The 8-parameter form fills the first two slots without any by-ref check.
                        args[argIndex] = userIDValue?.ToString() ?? userID;
                        argIndex++;
                    }
                    
                    // Parameter 1: installID (short)
                    if (argIndex < parameters.Length)
                    {
                        // Non-numeric or out-of-range text falls back to 1. For example, "17"
                        // becomes 17, while "abc" or "40000" (above short.MaxValue) becomes 1.
                        if (short.TryParse(installID, out var installIDShort))
                            args[argIndex] = installIDShort;
                        else
                            args[argIndex] = (short)1;
                        argIndex++;
                    }
                    
                    // Parameter 2: Location (byte)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // Location and timeout are both 0. A by-ref slot here is skipped and left
                        // for the out-default loop.
                        args[argIndex] = (byte)0; // Location
                        argIndex++;
                    }
                    
                    // Parameter 3: Timeout (byte)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // Like the location slot, this one is skipped when it is by-ref.
                        args[argIndex] = (byte)0; // Timeout
                        argIndex++;
                    }
                    
                    // Parameter 4: AuthenticationID (string)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // A fixed authentication ID fills the fifth slot when that slot is not
                        // by-ref.
                        args[argIndex] = "YOUR_AUTHENTICATION_ID";
                        argIndex++;
                    }
                }
                else
                {
                    // Legacy flexible parameter matching for other signatures
                    // Parameter 0: userID - could be string or short (if it's numeric)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // The value is converted to whatever type the first parameter declares.
                        var paramType = parameters[argIndex].ParameterType;
                        if (paramType == typeof(short))
                        {
                            // Text that is not numeric or does not fit falls back to 0. For
                            // example, "300" fits a short but not the byte branch below.
                            if (short.TryParse(userIDValue?.ToString(), out var userIDShort))
                                args[argIndex] = userIDShort;
                            else
                                args[argIndex] = (short)0;
                        }
                        else if (paramType == typeof(byte))
                        {
                            // A byte holds 0 to 255, so a ClientID of "300" becomes 0 here.
                            if (byte.TryParse(userIDValue?.ToString(), out var userIDByte))
                                args[argIndex] = userIDByte;
                            else
                                args[argIndex] = (byte)0;
                        }
                        else
                        {
                            // Any type other than short or byte gets the string form.
                            args[argIndex] = userIDValue?.ToString() ?? userID;
                        }
                        // Skipped when slot 0 is by-ref, so a by-ref first slot gets only an out
                        // default.
                        argIndex++;
                    }
                    
                    // Parameter 1: installID (short, byte or string)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // Converted to the declared type in the same way as the user ID, but with
                        // 1 as the default.
                        var paramType = parameters[argIndex].ParameterType;
                        if (paramType == typeof(short))
                        {
                            if (short.TryParse(installID, out var installIDShort))
                                args[argIndex] = installIDShort;
                            else
                                args[argIndex] = (short)1; // Default to 1
                        }
                        else if (paramType == typeof(byte))
                        {
                            // For example, "7" becomes 7 and "256" becomes 1.
                            if (byte.TryParse(installID, out var installIDByte))
                                args[argIndex] = installIDByte;
                            else
                                args[argIndex] = (byte)1;
                        }
                        else
                        {
                            // Any other declared type receives the raw string.
                            args[argIndex] = installID; // Pass as string
                        }
                        argIndex++;
                    }
                    
                    // Parameter 2: AuthenticationID (string)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // Placed only when the third slot is a plain input.
                        args[argIndex] = "YOUR_AUTHENTICATION_ID";
                        argIndex++;
                    }
                }
                
                // Initialize out/ref parameters
                for (int i = argIndex; i < parameters.Length; i++)
                {
                    // Out defaults: false for by-ref bool and "" for by-ref string. Every other
                    // type gets null, including by-ref data objects and any plain slot that was
                    // not filled above.
                    if (parameters[i].ParameterType == typeof(bool).MakeByRefType())
                        args[i] = false;
                    else if (parameters[i].ParameterType == typeof(string).MakeByRefType())
                        args[i] = "";
                    else
                        args[i] = null!;
                }

                // Static methods get a null target. Instance methods need the created object.
                var target = method.IsStatic ? null : (object?)_activationInstance;
                if (!method.IsStatic && _activationInstance == null)
                    return AuthenticationResult.Failure("Instance method requires object instance but none created", "");

                // Debug: Log actual argument types before invocation
                for (int i = 0; i < args.Length; i++)
                {
                    // Prints each argument's value and full runtime type so that type mismatches
                    // can be matched against the logged signature.
                    System.Console.WriteLine($"Argument {i}: {args[i]?.ToString() ?? "null"} (Type: {args[i]?.GetType()?.FullName ?? "null"})");
                }
                
                // Try to invoke with a clearer error message
                try
                {
                    // Invoke writes the by-ref results back into args.
                    method.Invoke(target, args);
                }
                catch (System.Exception invokeEx)
                {
                    // Unwraps TargetInvocationException so the message is the library's own error.
                    var innerEx = invokeEx.InnerException ?? invokeEx;
                    return AuthenticationResult.Failure($"ProductActivation method invocation failed: {innerEx.Message}", "");
                }

                // Find success and error parameters
                bool success = false;
                // Both strings start empty, so a missing or unnamed slot leaves them empty.
                string errMessage = "";
                // Filled only from a by-ref string parameter whose name contains "code".
                string code = "";
                // Only the first by-ref bool counts as success. Any later one is ignored.
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(bool).MakeByRefType())
                    {
                        // Unboxes the bool that Invoke wrote back into this slot.
                        success = (bool)args[i];
                        break;
                    }
                }
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(string).MakeByRefType())
                    {
                        // Parameter names decide the meaning. "pErr" goes to the message, while
                        // "errCode" or "pCode" go to the code. A later match overwrites an earlier
                        // one.
                        var paramName = parameters[i].Name?.ToLower() ?? "";
                        if (paramName.Contains("err") && !paramName.Contains("code"))
                        {
                            errMessage = args[i]?.ToString() ?? "";
                        }
                        else if (paramName.Contains("code"))
                        {
                            code = args[i]?.ToString() ?? "";
                        }
                    }
                }

                // On success the install ID is added to the returned credentials. Nothing from the
                // output slots is attached.
                if (success)
                    return AuthenticationResult.Success(new UserCredentials(userID, password, installID), false);
                else
                {
                    // Build more descriptive error message including code if available
                    string errorMessage = !string.IsNullOrEmpty(errMessage) ? errMessage : "Product activation failed";
                    // For example, the message "Key invalid" with code "E12" becomes "Key invalid
                    // (Code: E12)".
                    if (!string.IsNullOrEmpty(code))
                    {
                        errorMessage += $" (Code: {code})";
                    }
                    return AuthenticationResult.Failure(errorMessage, "");
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures from reflection or unboxing outside the guarded Invoke.
                return AuthenticationResult.Failure($"ProductActivation error: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Runs BasicAuth, then calls ProductAuthenticationTA. It fills inputs only when there are
        /// at least five parameters, reads success and error from by-ref slots, and searches the
        /// by-ref data objects for an expiry DateTime.
        /// </summary>
        public AuthenticationResult ProductAuthentication(string userID, string password, string installID)
        {
            try
            {
                // Step 1: BasicAuth first
                var basicAuthResult = BasicAuth(userID, password);
                if (!basicAuthResult.IsSuccess)
                {
                    return basicAuthResult;
                }

                LoadActivationAssembly();
                
                if (_activationClass == null)
                    return AuthenticationResult.Failure("Could not load activation class", "");

                // Matched case-insensitively, and the first match wins.
                var method = _activationClass.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name.Equals("ProductAuthenticationTA", StringComparison.OrdinalIgnoreCase));
                
                if (method == null)
                {
                    return AuthenticationResult.Failure($"ProductAuthenticationTA method not found", "");
                }

                var parameters = method.GetParameters();
                System.Console.WriteLine($"ProductAuthenticationTA method signature: {method.Name}({string.Join(", ", parameters.Select(p => $"{p.ParameterType.FullName} {p.Name}"))})");
                
                // Get ClientID from BasicData if available, otherwise use userID
                object? userIDValue = null;
                // Reads the ClientID in the same way as ProductActivation.
                if (basicAuthResult.BasicData != null)
                {
                    // BasicData is a DataInfo class with ClientID property
                    var clientIDProperty = basicAuthResult.BasicData.GetType().GetProperty("ClientID");
                    if (clientIDProperty != null)
                    {
                        userIDValue = clientIDProperty.GetValue(basicAuthResult.BasicData);
                    }
                }
                
                // Fallback: use UserInfo.UserID or parameter userID
                if (userIDValue == null)
                {
                    // Falls back in the same order: UserInfo.UserID, then the caller's userID.
                    userIDValue = basicAuthResult.UserInfo?.UserID ?? (object)userID;
                }
                
                // Prepare arguments based on actual method signature
                var args = new object[parameters.Length];
                // With fewer than five parameters, no inputs are placed and every slot goes
                // through the out-default loop, so plain inputs receive null.
                int argIndex = 0;
                
                // Parameter 0: UserID (string)
                if (parameters.Length >= 5)
                {
                    // The first two slots are filled without a by-ref check.
                    if (argIndex < parameters.Length)
                    {
                        // The string form of the chosen ID. For example, ClientID 42 becomes "42".
                        args[argIndex] = userIDValue?.ToString() ?? userID;
                        argIndex++;
                    }
                    
                    // Parameter 1: InstallID (short)
                    if (argIndex < parameters.Length)
                    {
                        // Text that cannot be parsed as a short falls back to 1, as in
                        // ProductActivation.
                        if (short.TryParse(installID, out var installIDShort))
                            args[argIndex] = installIDShort;
                        else
                            args[argIndex] = (short)1; // Default to 1
                        argIndex++;
                    }

                    // Parameter 2: Location (byte type)
                    // Parameter 3: Timeout (byte type)
                    if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                    {
                        // Location and timeout are placed only when slot 2 is a byte. Otherwise
                        // both are skipped and the authentication ID goes into slot 2.
                        var paramType = parameters[argIndex].ParameterType;
                        if (paramType == typeof(byte))
                        {
                            // Both bytes are 0.
                            args[argIndex] = (byte)0; // Location
                            argIndex++;
                            // A by-ref slot here stops the timeout from being placed.
                            if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                            {
                                args[argIndex] = (byte)0; // Timeout
                                argIndex++;
                            }
                        }
                        // Runs whether or not the bytes were placed, and fills the next plain
                        // slot.
                        if (argIndex < parameters.Length && !parameters[argIndex].ParameterType.IsByRef)
                        {
                            args[argIndex] = "YOUR_AUTHENTICATION_ID";
                            argIndex++;
                        }
                    }
                }
                
                // Initialize out/ref parameters
                for (int i = argIndex; i < parameters.Length; i++)
                {
                    // The same out defaults as ProductActivation, with by-ref data objects
                    // starting as null.
                    if (parameters[i].ParameterType == typeof(bool).MakeByRefType())
                        args[i] = false;
                    else if (parameters[i].ParameterType == typeof(string).MakeByRefType())
                        args[i] = "";
                    else
                        args[i] = null!;
                }

                // Static methods get a null target. Instance methods need the created object.
                var target = method.IsStatic ? null : (object?)_activationInstance;
                if (!method.IsStatic && _activationInstance == null)
                    return AuthenticationResult.Failure("Instance method requires object instance but none created", "");

                // Invoke the method
                method.Invoke(target, args);

                // Find success and error parameters
                bool success = false;
                // Unlike ProductActivation, no code parameter is read here.
                string errMessage = "";
                // The first by-ref bool is taken as success.
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(bool).MakeByRefType())
                    {
                        // Unboxes the value written back by Invoke. If the method threw, this line
                        // is never reached, because that exception goes to the outer catch.
                        success = (bool)args[i];
                        break;
                    }
                }
                // Stops at the first by-ref string whose name contains "err".
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(string).MakeByRefType())
                    {
                        // A null name becomes "" and so never matches.
                        var paramName = parameters[i].Name?.ToLower() ?? "";
                        if (paramName.Contains("err"))
                        {
                            errMessage = args[i]?.ToString() ?? "";
                            break;
                        }
                    }
                }

                // Extract expiry date if available (pDataInfo is a byref DataInfo class with Expiry date)
                DateTime? expiryDate = null;
                // Scans the written-back by-ref slots for an object carrying dates. Plain input
                // slots are never examined.
                for (int i = 0; i < parameters.Length; i++)
                {
                    // A non-null value shows the method set this out slot. Slots left at their
                    // null default are skipped.
                    if (args[i] != null && parameters[i].ParameterType.IsByRef)
                    {
                        var paramType = parameters[i].ParameterType.GetElementType();
                        // Leaves out the primitive and string element types so that only composite
                        // objects are searched.
                        if (paramType != null && paramType != typeof(bool) && paramType != typeof(string) && paramType != typeof(byte) && paramType != typeof(short) && paramType != typeof(int))
                        {
                            // This is likely the DataInfo object or BasicData - check for DateTime/Expiry properties
                            var dataObj = args[i];
                            // Only public instance properties are searched.
                            var properties = dataObj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            foreach (var prop in properties)
                            {
                                try
                                {
                                    var propValue = prop.GetValue(dataObj);
                                    // DateTime.MinValue is treated as unset, so a default date is
                                    // never reported.
                                    if (propValue is DateTime dt && dt > DateTime.MinValue)
                                    {
                                        var propName = prop.Name.ToLower();
                                        // Names containing end, expir or valid take priority and
                                        // overwrite earlier values. For example, StartDate is kept
                                        // first as a fallback, and EndDate then replaces it. Note
                                        // that "ValidFrom" also matches through "valid".
                                        if (propName.Contains("end") || propName.Contains("expir") || propName.Contains("valid"))
                                        {
                                            expiryDate = dt;
                                        }
                                        else if (!expiryDate.HasValue)
                                        {
                                            // Kept only while no date has been chosen, and a later
                                            // name match replaces it.
                                            expiryDate = dt; // Fallback to any DateTime if expiry not found
                                        }
                                    }
                                }
                                catch { }
                            }
                            
                            // Also check fields
                            var fields = dataObj.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            // Fields are scanned after properties, so a matching field overrides a
                            // date taken from a property.
                            foreach (var field in fields)
                            {
                                try
                                {
                                    var fieldValue = field.GetValue(dataObj);
                                    // The same rules as for properties: MinValue is skipped and
                                    // expiry-like names take priority.
                                    if (fieldValue is DateTime dt && dt > DateTime.MinValue)
                                    {
                                        var fieldName = field.Name.ToLower();
                                        if (fieldName.Contains("end") || fieldName.Contains("expir") || fieldName.Contains("valid"))
                                        {
                                            // An expiry-like field name overwrites whatever value
                                            // the properties produced.
                                            expiryDate = dt;
                                        }
                                        else if (!expiryDate.HasValue)
                                        {
                                            // Used only when neither properties nor earlier fields
                                            // gave a date.
                                            expiryDate = dt;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Success comes only from the by-ref bool. A date found on failure is dropped.
                if (success)
                {
                    var result = AuthenticationResult.Success(new UserCredentials(userID, password, installID), false);
                    // Null when no usable DateTime was found.
                    result.ExpiryDate = expiryDate;
                    return result;
                }
                else
                    return AuthenticationResult.Failure(string.IsNullOrEmpty(errMessage) ? "Product authentication failed" : errMessage, "");
            }
            catch (System.Exception ex)
            {
                // Catches Invoke failures here, where the message is the TargetInvocationException
                // wrapper's.
                return AuthenticationResult.Failure($"ProductAuthentication error: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Calls DemoActivation through InvokeActivationMethod with a fixed six-slot array. Slot 3
        /// is the success flag and slots 4 and 5 are strings, all updated in place by the call.
        /// </summary>
        public AuthenticationResult DemoActivation(string userID)
        {
            try
            {
                // Slot order is user ID, "TA", a fixed authentication ID, success (false), and two
                // empty strings for outputs.
                var args = new object[] { userID, "TA", "YOUR_DEMO_AUTHENTICATION_ID", false, "", "" };
                // The return value is ignored, because results arrive through the by-ref slots in
                // args.
                InvokeActivationMethod("DemoActivation", args);
                // A missing, non-bool or false value in slot 3 is treated as failure.
                if (!(args[3] is bool demoSuccess && demoSuccess))
                {
                    // Takes the first non-blank string among slots 4 and up. For example, "",
                    // "Expired" yields "Expired".
                    var err = args.Skip(4).OfType<string>().FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    return AuthenticationResult.Failure(err ?? "Demo activation failed", "");
                }
                // A demo success carries no password or install ID, and passes true both to the
                // credentials and to the result.
                return AuthenticationResult.Success(new UserCredentials(userID, "", "", true), true);
            }
            catch (System.Exception ex)
            {
                // Includes failures from loading and lookup, such as MethodAccessException when
                // the method is missing.
                return AuthenticationResult.Failure($"DemoActivation error: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Like DemoActivation, but with a seven-slot array whose slot 4 starts as null for a
        /// returned object.
        /// </summary>
        public AuthenticationResult DemoAuthentication(string userID)
        {
            try
            {
                // Slot order is user ID, "TA", a fixed authentication ID, success (false), a null
                // object slot, and two empty strings.
                var args = new object[] { userID, "TA", "YOUR_DEMO_AUTHENTICATION_ID", false, null!, "", "" };
                // By-ref results are written back into args by InvokeActivationMethod.
                InvokeActivationMethod("DemoAuthentication", args);
                // Success is read from slot 3, exactly as in DemoActivation.
                if (!(args[3] is bool demoSuccess && demoSuccess))
                {
                    // OfType<string> skips slot 4 when it holds a non-string object, so only
                    // string outputs can become the error.
                    var err = args.Skip(4).OfType<string>().FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    return AuthenticationResult.Failure(err ?? "Demo authentication failed", "");
                }
                // The returned object in slot 4 is not attached to the result.
                return AuthenticationResult.Success(new UserCredentials(userID, "", "", true), true);
            }
            catch (System.Exception ex)
            {
                // Wraps any loading, lookup or invocation exception as a failure.
                return AuthenticationResult.Failure($"DemoAuthentication error: {ex.Message}", "");
            }
        }
    }
}
