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
			(step as TestStepLib.Steps.ComplianceStep).NeedImage	=	true;
			(step as TestStepLib.Steps.ComplianceStep).code = true;
			(step as TestStepLib.Steps.ComplianceStep).SummaryReference = true;
			(step as TestStepLib.Steps.ComplianceStep).Imagefile = imageFile;
			(step as TestStepLib.Steps.ComplianceStep).ActualDescriptor = strActualDesc;
			(step as TestStepLib.Steps.ComplianceStep).ActualText = actual;
			(step as TestStepLib.Steps.ComplianceStep).ImageCaption		=imagecaption;
			(step as TestStepLib.Steps.ComplianceStep).ReportImageDescription	=	imageDesc;
			FireNewResult	(	step,	new	ReportResultArgs	(	mTest,	step,	true	));
			return	true;
		}
	}
}
