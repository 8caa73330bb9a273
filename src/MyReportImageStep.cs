using System.Xml.Serialization;

using TestStepLib;
using TestStepLib.Steps; 

using AutomatedTestEngine;

using AgtAppUtilClass;  // MyUtils
using AgilentATE;


namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Test step that adds one image result, with its texts, to the compliance report.
	/// </summary>
	public class MyReportImageStep: TestStep
	{
		[XmlElement(ElementName="ImageFile")]		public string  m_strImageFile	  ;
		[XmlElement(ElementName="ActualText")]		public string  m_strActualText    ;
		[XmlElement(ElementName="ActualDescriptor")]public string  m_strActualDesc   ;
		[XmlElement(ElementName="ImageDescription")]public string  m_strImageDesc     ;
		[XmlElement(ElementName="ImageCaption")]	public string  m_strImageCaption  ;
		
		public MyReportImageStep()
		{
		}

		/// <summary>
		/// Reports an image result.  The image file is resolved through the
		/// CFG variable named after the image file and the current trial number,
		/// so its path is relative to the CFG this report step is calling.
		/// The other texts are substituted directly.
		/// </summary>
		/// <returns></returns>
		public override bool ImplementPerformStep()
		{
			// The image path is resolved through the CFG variable named "<ImageFile>_<trial
			// number>", so each trial can point to a different image. For example, ImageFile "Eye"
			// on trial 2 resolves %CFG:Eye_2%.
			string imageFile	=	this.Eval.SubstituteVars(	"%CFG:" + m_strImageFile + "_" + mTest.CurrentTrialNum + "%"	);
			string actual	=	this.Eval.SubstituteVars(	m_strActualText	);
			string strActualDesc	= this.Eval.SubstituteVars(	m_strActualDesc );
			string imageDesc=	this.Eval.SubstituteVars(	m_strImageDesc	);
			string imagecaption	=	this.Eval.SubstituteVars(	m_strImageCaption	);

			// A separate ComplianceStep carries the image result and is reported through
			// FireNewResult; this step itself always returns true.
			ComplianceStep	step	=	new	ComplianceStep	();
			step.Test								=	mTest;
			step.NeedImage	=	true;
			step.code = true;
			step.SummaryReference = true;
			step.Imagefile = imageFile;
			step.ActualDescriptor = strActualDesc;
			step.ActualText = actual;
			step.ImageCaption		=imagecaption;
			step.ReportImageDescription	=	imageDesc;
			FireNewResult	(	step,	new	ReportResultArgs	(	mTest,	step,	true	));
			return	true;
		}
	}
}
