/*
 * Paints a user control as a rounded rectangle filled with a two-color linear gradient. The color
 * and angle setters, plus the resize and style-change handlers, all call Invalidate, so any change
 * queues a repaint. The Paint handler then rebuilds the path and brush from the current fields on
 * every paint.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
namespace GradientFrame
{
	public class GradientFrame:System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components;
		private System.Drawing.Color m_clrFirst;
		private System.Drawing.Color m_clrSecond;
		private int m_iAngle;
		public GradientFrame()
		{
			InitializeComponent();
         
			m_clrFirst=Color.DarkGray;
			m_clrSecond=Color.WhiteSmoke;
			m_iAngle=90;
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		[Description("Set the First color"),
		 Category("GradientFrame")]
	    public Color FirstColor
		{
			get
			{
				return m_clrFirst;
			}
			set
			{
				m_clrFirst=value;
				Invalidate();
			}
		}
		[Category("GradientFrame"),
		Description("Set the Second color")]
		public Color SecondColor
		{
			get
			{
				return m_clrSecond;
			}
			set
			{
				m_clrSecond=value;
				Invalidate();
			}
		}

		[Category("GradientFrame"),
		Description("Set the angle of the gradient (0-360)")]
		public int Angle
		{
			get
			{
				return m_iAngle;
			}
			set
			{
				m_iAngle=value;
				Invalidate();
			}
		}
		private void InitializeComponent()
		{
			this.Name = "GradientFrame";
			this.StyleChanged += new System.EventHandler(this.GradientFrame_StyleChanged);
			this.Resize += new System.EventHandler(this.GradientFrame_Resize);
			this.Paint+=new PaintEventHandler(this.GradientFrame_Paint);
		}

		private void GradientFrame_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			
			// The 2-pixel inset matches the left and top offsets. For width 100, w is 98, so the
			// right-hand corner boxes span x 88 to 98.
			int w=this.Width-2;
			int h=this.Height-2;
			Rectangle rcBackground=new Rectangle(0,0,this.Width,this.Height);
			Rectangle rc1=new Rectangle(2,2,10,10);
			Rectangle rc2=new Rectangle(w-10,2,10,10);
			Rectangle rc3=new Rectangle(2,h-10,10,10);
			Rectangle rc4=new Rectangle(w-10,h-10,10,10);
			
			GraphicsPath Path=new GraphicsPath();
			
			// Quarter arcs go clockwise from the top-left corner, and CloseAllFigures joins them
			// with straight edges.
			Path.AddArc(rc1,180f,90.0f);
			Path.AddArc(rc2,270.0f,90.0f);
			Path.AddArc(rc4,360.0f,90.0f);
			Path.AddArc(rc3,90.0f,90.0f);
			Path.CloseAllFigures();
			// The brush spans the whole control, so the gradient's ends sit at the control's edges
			// rather than at the path's.
			LinearGradientBrush brushBackground=new LinearGradientBrush(rcBackground,m_clrFirst,m_clrSecond,(float)m_iAngle,false);
			e.Graphics.DrawPath(new Pen(brushBackground),Path);
			// Anti-aliasing is set after DrawPath, so it smooths only the fill.
			e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
			e.Graphics.FillPath(brushBackground,Path);
			
			Path.Dispose();
			brushBackground.Dispose();
		}
		private void GradientFrame_Resize(object sender, System.EventArgs e)
		{
			Invalidate();
		}

		private void GradientFrame_StyleChanged(object sender, System.EventArgs e)
		{
			Invalidate();
		}

	}
}
