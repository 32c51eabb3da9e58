<?xml version="1.0" encoding="utf-8"?>
<!-- The standard text receipt: CPOSReceiptDictionary.xml in the transaction's language, with the transaction appended. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:variable name="t" select="/Receipt/CAuthorize"/>
  <xsl:variable name="d" select="/Receipt/Dictionary[@Language = /Receipt/CAuthorize/Language]"/>
  <xsl:template match="/">
    <xsl:value-of select="$t/MerchantNameAddress"/>
    <xsl:text>&#10;&#10;</xsl:text>
    <xsl:choose>
      <xsl:when test="starts-with($t/RequestData/@transactionamount, '-')"><xsl:value-of select="$d/Refund"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="$d/Sale"/></xsl:otherwise>
    </xsl:choose>
    <xsl:text>  </xsl:text><xsl:value-of select="$t/TransactionDateTimeString"/>
    <xsl:text>&#10;</xsl:text><xsl:value-of select="$d/Order"/><xsl:text>: </xsl:text><xsl:value-of select="$t/RequestData/@ordernumber"/>
    <xsl:text>&#10;</xsl:text><xsl:value-of select="$d/Card"/><xsl:text>: </xsl:text><xsl:value-of select="$t/CardType"/><xsl:text> </xsl:text><xsl:value-of select="$t/RequestData/@accountnumber"/>
    <xsl:if test="$t/TransactionType = 'DEBIT_SWIPE'">
      <xsl:text>&#10;</xsl:text><xsl:value-of select="$d/Account"/><xsl:text>: </xsl:text><xsl:value-of select="$d/*[name() = $t/DebitAccountType]"/>
    </xsl:if>
    <xsl:text>&#10;</xsl:text>
    <xsl:for-each select="$t/OrderedItems">
      <xsl:text>&#10;</xsl:text><xsl:value-of select="Quantity"/><xsl:text> x </xsl:text><xsl:value-of select="ItemDescription"/>
      <xsl:text>  </xsl:text><xsl:value-of select="format-number(ItemCostCents * Quantity div 100, '0.00')"/>
    </xsl:for-each>
    <xsl:text>&#10;</xsl:text><xsl:value-of select="$d/Total"/><xsl:text>  $</xsl:text><xsl:value-of select="$t/RequestData/@transactionamount"/>
    <xsl:text>&#10;&#10;</xsl:text>
    <xsl:choose>
      <xsl:when test="$t/ResponseData/IsApproved = 'true'">
        <xsl:value-of select="$d/Approved"/><xsl:text>  </xsl:text><xsl:value-of select="$d/AuthCode"/><xsl:value-of select="$t/ResponseData/ApprovalCode"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$d/Declined"/><xsl:text>  </xsl:text><xsl:value-of select="$t/ResponseData/AuthorizationDeclinedMessage"/>
      </xsl:otherwise>
    </xsl:choose>
    <xsl:text>&#10;&#10;</xsl:text><xsl:value-of select="$d/ThankYou"/>
    <xsl:text>&#10;</xsl:text>
  </xsl:template>
</xsl:stylesheet>
