using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// Contains access policy information for members of a specified generic type <typeparamref name="TClass"/>.
    /// </summary>
    /// <typeparam name="TClass">Type that contains members to set access policy for.</typeparam>
    public class ResourcesByMemberAccessRights<TClass>
    {
        private ISet<string> _defaultValue;
        private IEnumerable<string> _resourcesWithAccessToAtLeastOneMember;

        private readonly Dictionary<string, ISet<string>> _resources;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourcesByMemberAccessRights{TClass}"/> class.
        /// </summary>
        public ResourcesByMemberAccessRights()
        {
            _resources = new Dictionary<string, ISet<string>>();
            _defaultValue = new HashSet<string>();
            _resourcesWithAccessToAtLeastOneMember = new List<string>();
        }

        /// <summary>
        /// Sets the resources that can access a specified member in the <typeparamref name="TClass"/>.
        /// </summary>
        /// <param name="memberLambdaExpression">Contains the member being set access policy.</param>
        /// <param name="resourcesIds">Contains the resources with access to the member.</param>
        /// <typeparam name="TMember">The type being accessed in the <typeparamref name="TClass"/>.</typeparam>
        public void SetResourcesThatCanAccessMember<TMember>(Expression<Func<TClass, TMember>> memberLambdaExpression, IEnumerable<string> resourcesIds)
        {
            var memberName = GetMember(memberLambdaExpression.Body).Name;
            // Setting a member again replaces its previous resource set rather than merging.
            _resources[memberName] = new HashSet<string>(resourcesIds);
        }

        /// <summary>
        /// Sets the resources that can access any member of <typeparamref name="TClass"/> that is
        /// not configured through policy.
        /// </summary>
        /// <param name="resourcesIds">Contains resources with access to all other members not configured
        /// through policy.</param>
        public void SetResourcesThatCanAccessNotConfiguredMembers(IEnumerable<string> resourcesIds)
        {
            // Members without their own entry fall back to this set; before it is set they fall
            // back to an empty set, allowing no resource.
            _defaultValue = new HashSet<string>(resourcesIds);
        }

        /// <summary>
        /// Gets a set of resources that <paramref name="member"/> are configured for.
        /// </summary>
        /// <param name="member">Contains information about the member to be accessed.</param>
        /// <returns>Resources that <paramref name="member"/> policy is configured for.</returns>
        public ISet<string> GetResourcesThatCanAccessMember(MemberInfo member)
        {
            _resources.TryGetValue(member.Name, out var value);
            // The returned set is the stored instance, so callers that change it alter the policy.
            return value ?? _defaultValue;
        }

        /// <summary>
        /// Gets a set of resources that <paramref name="memberName"/> are configured for.
        /// </summary>
        /// <param name="memberName">The member name to be accessed.</param>
        /// <returns>Resources that <paramref name="memberName"/> policy is configured for.</returns>
        public ISet<string> GetResourcesThatCanAccessMember(string memberName)
        {
            _resources.TryGetValue(memberName, out var value);
            return value ?? _defaultValue;
        }

        private static MemberInfo GetMember(Expression memberExpression)
        {
            // Unlike the helper in MemberEqualsToValueExpression, a Convert wrapper is not
            // unwrapped here and throws.
            if (memberExpression.NodeType == ExpressionType.MemberAccess)
            {
                return (memberExpression as MemberExpression).Member;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets or sets the resources that can access at least one member of the <typeparamref name="TClass"/>.
        /// </summary>
        public IEnumerable<string> ResourcesThatCanAccessAtLeastOneMember
        {
            get => _resourcesWithAccessToAtLeastOneMember;
            // The value is copied to a list so later changes to the source sequence do not affect
            // it; null throws.
            set => _resourcesWithAccessToAtLeastOneMember = value.ToList();
        }
    }
}
