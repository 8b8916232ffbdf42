/*
 * Reads member information out of expression trees such as x => x.Status.Flags.
 * ExtractTypeMemberInfo unwraps lambdas and unary nodes down to the first member access and
 * returns that member, so a chain yields its last member, Flags, and any other node yields null.
 * ExtractTypeMemberPath instead walks the whole chain back to the lambda parameter and returns the
 * members root first, [Status, Flags], which the path-string overloads join, giving "Status.Flags"
 * by default. The path walk throws NotSupportedException for any node it does not recognize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Calmezo.Connector.Linq;

namespace Calmezo.Connector.Lambdas
{
	public static class LambdaExtractor
	{
		/// <summary>
		/// Extracts the member name (Last member if it is under a chain of member accesses)
		/// </summary>
		public static string ExtractTypeMemberName<TObj>(Expression<Func<TObj, object>> expression)
		{
			return ExtractTypeMemberName((Expression)expression);
		}

		/// <summary>
		/// Extracts the member name (Last member if it is under a chain of member accesses)
		/// </summary>
		public static string ExtractTypeMemberName(Expression expression)
		{
			var memberInfo = ExtractTypeMemberInfo(expression);

			if (memberInfo != null)
			{
				return memberInfo.Name;
			}

			return null;
		}

		public static MemberInfo ExtractTypeMemberInfo<TObj>(Expression<Func<TObj, object>> expression)
		{
			return ExtractTypeMemberInfo((Expression)expression);
		}
		
		public static MemberInfo ExtractTypeMemberInfo(Expression expression)
		{
			if (expression is LambdaExpression)
			{
				return ExtractTypeMemberInfoFromLambda((LambdaExpression)expression);
			}

			// Unary nodes appear when a value-type member is converted to object for a Func<TObj,
			// object> lambda, e.g. x => x.Count becomes Convert(x.Count).
			if (expression is UnaryExpression)
			{
				return ExtractTypeMemberInfoFromUnary((UnaryExpression)expression);
			}

			if (expression is MemberExpression)
			{
				return ExtractTypeMemberInfoFromMember((MemberExpression)expression);
			}

			return null;
		}

		public static string ExtractTypeMemberPathString(LambdaExpression expression)
		{
			return ExtractTypeMemberPathString(expression, separator: ".");
		}

		public static string ExtractTypeMemberPathString(LambdaExpression expression, string separator)
		{
			var names = ExtractTypeMemberPath(expression)
				.Select(m => m.Name)
			;

			return string.Join(separator, names);
		}

		/// <summary>
		/// Extracts the member path e.g. Status.Flags as the sequence of its members
		/// </summary>
		public static IEnumerable<MemberInfo> ExtractTypeMemberPath(LambdaExpression expression)
		{
			Check.ThrowIfArgIsNull(expression, "expression");
			
			return ExtractTypeMemberPath(expression.Body);
		}

		private static MemberInfo ExtractTypeMemberInfoFromLambda(LambdaExpression expression)
		{
			return ExtractTypeMemberInfo(expression.Body);
		}

		private static MemberInfo ExtractTypeMemberInfoFromUnary(UnaryExpression expression)
		{
			return ExtractTypeMemberInfo(expression.Operand);
		}

		private static MemberInfo ExtractTypeMemberInfoFromMember(MemberExpression expression)
		{
			return expression.Member;
		}

		/// <summary>
		/// A lambda node is sent back through the public overload, which checks for null and
		/// continues with its body.
		/// </summary>
		private static IEnumerable<MemberInfo> ExtractTypeMemberPath(Expression expression)
		{
			if (expression is LambdaExpression)
			{
				return ExtractTypeMemberPath((LambdaExpression)expression);
			}

			if (expression is UnaryExpression)
			{
				return ExtractTypeMemberPath((UnaryExpression)expression);
			}

			if (expression is MemberExpression)
			{
				return ExtractTypeMemberPath((MemberExpression)expression);
			}
			
			if (expression is ParameterExpression)
			{
				return ExtractTypeMemberPath((ParameterExpression)expression);
			}
			
			// Chains rooted elsewhere than the parameter, such as a captured variable's constant
			// or a static member whose Expression is null, end here.
			throw new NotSupportedException(string.Format("The '{0}' expression is not supported.", expression));
		}

		private static IEnumerable<MemberInfo> ExtractTypeMemberPath(UnaryExpression expression)
		{
			return ExtractTypeMemberPath(expression.Operand);
		}

		private static IEnumerable<MemberInfo> ExtractTypeMemberPath(MemberExpression expression)
		{
			// The operand's path is built first and this member appended after it, which puts the
			// root member first.
			var operandMembers = ExtractTypeMemberPath(expression.Expression);
			return operandMembers.Append(expression.Member);
		}

		/// <summary>
		/// Reaching the parameter ends the recursion with an empty sequence.
		/// </summary>
		private static IEnumerable<MemberInfo> ExtractTypeMemberPath(ParameterExpression expression)
		{
			// -> end of path
			yield break;
		}
	}
}
