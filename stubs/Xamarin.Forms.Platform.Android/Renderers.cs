// Stand-in for Xamarin.Forms.Platform.Android's renderers: [assembly: ExportRenderer] names the Android renderer of
// a view or page type; as a view or page comes on screen (gets platform-enabled) the renderer the app exports for
// its type is created with the activity as its context and handed the element (OnElementChanged). Elements
// without an exported renderer get none. Only the base members the head's renderers use.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;
using Context = Android.Content.Context;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
		{
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public interface IVisualElementRenderer : IRegisterable
	{
		VisualElement Element { get; }

		/// <summary>The Android view that shows the element and takes its touches.</summary>
		global::Android.Views.View View { get; }

		void SetElement(VisualElement element);
	}

	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement OldElement { get; }

		public TElement NewElement { get; }
	}

	public abstract class VisualElementRenderer<TElement> : global::Android.Views.View, IVisualElementRenderer where TElement : VisualElement
	{
		protected VisualElementRenderer(Context context) : base(context)
		{
		}

		public TElement Element { get; private set; }

		VisualElement IVisualElementRenderer.Element => Element;

		global::Android.Views.View IVisualElementRenderer.View => this;

		public void SetElement(VisualElement element)
		{
			var old = Element;
			Element = (TElement)element;
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
		{
		}
	}

	public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
		where TView : View where TNativeView : global::Android.Views.View
	{
		protected ViewRenderer(Context context) : base(context)
		{
		}

		public TNativeView Control { get; private set; }

		protected void SetNativeControl(TNativeView control) => Control = control;

		public override void Draw(global::Android.Graphics.Canvas canvas) => Control?.Draw(canvas);
	}

	public class PageRenderer : VisualElementRenderer<Page>
	{
		public PageRenderer(Context context) : base(context)
		{
		}
	}

	public static class Platform
	{
		static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

		public static IVisualElementRenderer GetRenderer(VisualElement element) =>
			element != null && Renderers.TryGetValue(element, out var renderer) ? renderer : null;

		/// <summary>The renderer the app exports for the element's type (or a base type), given the element; null when none is exported.</summary>
		public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
		{
			if (Registrar.Registered.GetHandlerTypeForObject(element) == null)
				return null;
			var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context);
			Renderers.AddOrUpdate(element, renderer);
			renderer.SetElement(element);
			return renderer;
		}

		/// <summary>Registers the renderers an assembly exports (Forms.Init does it for every assembly of the app).</summary>
		internal static void RegisterRenderers(Assembly assembly)
		{
			if (!assembly.IsDynamic)
				Registrar.RegisterRenderers(assembly.GetCustomAttributes<ExportRendererAttribute>().ToArray());
		}
	}
}
