<?xml version="1.0" encoding="utf-8"?>
<!-- Copies a page and turns each WPF Border into the core DXBorder, attributes and children kept. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:wpf="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    xmlns:dxcore="http://schemas.devexpress.com/winfx/2008/xaml/core"
    exclude-result-prefixes="wpf">
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
  <xsl:template match="wpf:Border">
    <dxcore:DXBorder>
      <xsl:apply-templates select="@*|node()"/>
    </dxcore:DXBorder>
  </xsl:template>
</xsl:stylesheet>
