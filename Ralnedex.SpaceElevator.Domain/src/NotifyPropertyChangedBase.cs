/*
 * Gives subclasses INotifyPropertyChanged support, raising PropertyChanged with this object as
 * sender. A subclass names the changed property either as a string or as a lambda, whose body
 * GetMemberName turns into a dotted member path. It can also forward another notifier's events so
 * they appear to come from this object.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Ralnedex.SpaceElevator.Domain
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Re-raises each child change under the child's property name, with this object as sender;
        /// the handler is never detached, so the child keeps a reference to this object.
        /// </summary>
        protected void SubscribeForAndReRaisePropertyChanged(INotifyPropertyChanged notifiableObject)
        {
            if (notifiableObject == null)
            {
                return;
            }

            notifiableObject.PropertyChanged +=
                (o, args) =>
                {
                    OnPropertyChanged(args.PropertyName);
                };
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(Expression<Func<object>> expression)
        {
            if (PropertyChanged != null)
            {
                // Example: () => this.Address.City yields "Address.City"; for a value-type
                // property the lambda body is a Convert node, which is unwrapped first.
                string propertyName = GetMemberName(expression.Body);

                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static string GetMemberName(Expression expression)
        {
            string memberName = string.Empty;

            switch (expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    MemberExpression memberExpression = (MemberExpression)expression;

                    // A parameter or constant, such as this or a closure, returns empty here, so
                    // the name gets no prefix.
                    string subMemberName = GetMemberName(memberExpression.Expression);

                    if (string.IsNullOrEmpty(subMemberName))
                    {
                        memberName = memberExpression.Member.Name;
                    }
                    else
                    {
                        memberName = subMemberName + '.' + memberExpression.Member.Name;
                    }
                    break;

                case ExpressionType.Call:
                    MethodCallExpression methodCallExpression = (MethodCallExpression)expression;
                    // Only the method's own name is used; its target and arguments are not walked.
                    memberName = methodCallExpression.Method.Name;
                    break;

                case ExpressionType.Convert:
                    Expression innerExpression = ((UnaryExpression)expression).Operand;
                    memberName = GetMemberName(innerExpression);
                    break;

                case ExpressionType.Parameter:
                case ExpressionType.Constant:
                    break;

                default:
                    // Any other node type, such as arithmetic, is rejected.
                    throw new ArgumentException("The expression is not a member access or method call expression");
            }

            return memberName;
        }
    }
}
